namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Progress of a merge result.
    /// </summary>
    public enum MergeStatus
    {
        /// <summary>
        /// No qualifying session is official yet.
        /// </summary>
        NoResult = 0,

        /// <summary>
        /// Some qualifying sessions are official.
        /// </summary>
        Partial = 1,

        /// <summary>
        /// All qualifying sessions are official, so the full result is available.
        /// </summary>
        Official = 2,

        /// <summary>
        /// The result is issued.
        /// </summary>
        Complete = 3
    }
}
