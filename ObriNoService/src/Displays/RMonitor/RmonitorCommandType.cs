using System.ComponentModel;

namespace ObriNoService.Displays.RMonitor
{
    /// <summary>
    /// The records of the RMonitor feed; each description is the command that starts the record
    /// after its '$'.
    /// </summary>
    public enum RmonitorCommandType
    {
        [Description("F")]
        Heartbeat,

        [Description("A")]
        CompetitorInformation,

        [Description("COMP")]
        CompetitorInformationAlt,

        [Description("B")]
        RunInformation,

        [Description("C")]
        ClassInformation,

        [Description("E")]
        SettingInformation,

        [Description("G")]
        RaceInformation,

        [Description("H")]
        PracticeQualInformation,

        [Description("I")]
        InitRecord,

        [Description("J")]
        PassingInformation
    }
}
