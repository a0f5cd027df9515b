/*
 * The explicit values leave a gap: 1 to 5, then 10 to 12, so 6 to 9 name nothing.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum SessionListStatusInfo
    {
        NotStarted = 1,
        InProgress = 2,
        Finished = 3,
        ResultConfirmed = 4,
        RedFlag = 5,
        NoResult = 10,
        PartialResultAvailable = 11,
        ResultAvailable = 12
    }
}
