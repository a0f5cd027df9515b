namespace ObriNo.Core.Enums
{
    /// <summary>
    /// What a merge groups the session results on.
    /// </summary>
    public enum MergeGrouping
    {
        /// <summary>
        /// Each competitor.
        /// </summary>
        Driver = 0,

        /// <summary>
        /// The team of the competitors.
        /// </summary>
        Team = 1
    }
}
