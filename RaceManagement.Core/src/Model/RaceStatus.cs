namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Where a session is in its life. The numbers are those of the contract's SessionState,
    /// which the service sends by casting this value; Unknown is 0, so a new session sets
    /// NotStarted itself.
    /// </summary>
    public enum RaceStatus
    {
        /// <summary>
        /// Sent in place of a status that may not be published yet.
        /// </summary>
        Unknown = 0,
        NotStarted = 1,
        InProgress = 2,
        Finished = 3,
        ResultConfirmed = 4,
        RedFlag = 5
    }
}
