namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Whether a championship score from which the competitor was excluded must be counted.
    /// </summary>
    public enum MustCountExclusionOption
    {
        /// <summary>
        /// Exclusions need not count.
        /// </summary>
        None = 0,

        /// <summary>
        /// Every excluded score must count.
        /// </summary>
        All = 1,

        /// <summary>
        /// Only an excluded final must count.
        /// </summary>
        FinalOnly = 2
    }
}
