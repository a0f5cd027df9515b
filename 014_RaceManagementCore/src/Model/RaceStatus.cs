namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Where a session is in its life: not started, formation, running, red flag, chequered,
    /// finished, result confirmed (issued) and amended after issue. The other names are aliases
    /// that callers use for the same stages.
    /// </summary>
    public enum RaceStatus
    {
        NotStarted = 0,
        Pending = NotStarted,
        Unrun = NotStarted,
        NotYetStarted = NotStarted,
        NotRun = NotStarted,
        NotRaced = NotStarted,
        NotSet = NotStarted,
        Awaiting = NotStarted,
        Income = NotStarted,
        Scheduled = NotStarted,
        Init = NotStarted,

        /// <summary>
        /// Formation or a false start: on track but the race has not (re)started.
        /// </summary>
        Waiting = 1,
        Prepared = Waiting,

        InProgress = 2,
        Running = InProgress,
        Live = InProgress,
        Started = InProgress,
        Race = InProgress,
        Racing = InProgress,
        Green = InProgress,
        Active = InProgress,

        RedFlag = 3,
        Paused = RedFlag,
        Suspended = RedFlag,

        ChequeredFlag = 4,
        Chequered = ChequeredFlag,
        SessionEnding = ChequeredFlag,

        Finished = 5,
        SessionEnded = Finished,
        ResultsProvisional = Finished,

        ResultConfirmed = 6,
        Completed = ResultConfirmed,
        Complete = ResultConfirmed,
        ManualComplete = ResultConfirmed,
        CompletedManually = ResultConfirmed,
        DoubleFinished = ResultConfirmed,
        DefinitiveAllExcluded = ResultConfirmed,
        Official = ResultConfirmed,
        Confirmed = ResultConfirmed,
        Finalized = ResultConfirmed,
        Finalised = ResultConfirmed,
        Final = ResultConfirmed,
        FinalResult = ResultConfirmed,
        Issued = ResultConfirmed,
        Posted = ResultConfirmed,
        Closed = ResultConfirmed,

        /// <summary>
        /// Issued, then changed after issue.
        /// </summary>
        Amended = 7,

        Deleted = 8,

        /// <summary>
        /// Sent in place of a status that may not be published yet.
        /// </summary>
        Unknown = 9
    }
}
