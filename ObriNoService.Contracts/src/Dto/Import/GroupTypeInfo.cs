/*
 * Three distinct values, None 0, Mixed 1 and Split 2, and each other name aliases one of them, so
 * NotGrouped equals None.
 */
namespace ObriNoService.Contracts.Dto.Import
{
    public enum GroupTypeInfo
    {
        None,
        Mixed,
        Split,
        NotGrouped = None,
        ConventionalGroup = Mixed,
        Combined = Mixed,
        Group = Mixed,
        Grouped = Mixed,
        UserDefined = Mixed,
        SplitGroup = Split,
        Class = Split,
        OriginalClass = Split,
        Round = Split
    }
}
