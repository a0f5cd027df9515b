namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How the session breakdown of a merge result is listed. None is not offered as a choice.
    /// </summary>
    public enum MergeBreakdownOption
    {
        None = 0,
        /// <summary>
        /// One column per session sequence, with gaps left empty.
        /// </summary>
        Breakdown = 1,

        /// <summary>
        /// Only the sessions that have results.
        /// </summary>
        Combined = 2
    }
}
