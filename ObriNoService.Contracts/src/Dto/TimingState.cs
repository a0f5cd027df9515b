/*
 * Timing states in order from zero, with NotSet as the default when unset.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum TimingState { NotSet, Formation, FalseStart, Running, ChequeredFlag, Ended, RedFlag, RedFlagFalseStart, }
}
