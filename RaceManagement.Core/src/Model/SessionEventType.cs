namespace RaceManagement.Core.Model
{
    /// <summary>
    /// What a logged session event records. The numbers are those of the contract's
    /// SessionEventTypeInfo, which the service sends by casting this value.
    /// </summary>
    public enum SessionEventType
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
