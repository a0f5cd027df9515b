/*
 * Three values; Raw and LapCompleted both equal RedFlag, and Official equals RaceEnd.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum RollbackModeInfo
    {
        Unknown,
        RedFlag,
        RaceEnd,
        Raw = RedFlag,
        LapCompleted = RedFlag,
        Official = RaceEnd
    }
}
