/*
 * Unknown is 0, and NotStarted to RedFlag take 1 to 5, the same numbers as in
 * SessionListStatusInfo.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum SessionState
    {
        Unknown,
        NotStarted,
        InProgress,
        Finished,
        ResultConfirmed,
        RedFlag,
        Cancelled
    }
}
