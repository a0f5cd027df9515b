/*
 * Only three distinct values exist, None 0, Heats 1 and Template 2, and every other name aliases
 * one of them, so parsing "Grid" gives Template.
 */
namespace ObriNoService.Contracts.Dto.Import
{
    public enum ClassGroupFormatInfo
    {
        None,
        Heats,
        Template,
        Heat = Heats,
        HeatRace = Heats,
        SessionList = Heats,
        Dynamic = Heats,
        DoNotCreate = Heats,
        Grid = Template,
        Fixed = Template,
        Cast = Template,
        CreateFromTemplate = Template,
        EventTemplate = Template,
        Additional = Template,
        TotalTime = Template
    }
}
