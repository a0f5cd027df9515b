/*
 * Session event kinds numbered 0 to 8, with None as 0 and so the default.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum SessionEventTypeInfo
    {
        None,
        RedFlag,
        RedFlagRestart,
        SessionStart,
        FalseStart,
        ChequeredFlag,
        RedFlagRollback,
        FullCourseYellow,
        EndFullCourseYellow
    }
}
