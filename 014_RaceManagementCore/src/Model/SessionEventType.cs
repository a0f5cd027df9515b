namespace RaceManagement.Core.Model
{
    /// <summary>
    /// What a logged session event records.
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
        EndFullCourseYellow,
        GreenFlag,
        RaceStart,
        RaceStartTimeSet,
        Started,
        Finished,
        WavedEnd,
        End,
        FinalizeSession,
        Rollback,
        FlagChangedToYellow
    }
}
