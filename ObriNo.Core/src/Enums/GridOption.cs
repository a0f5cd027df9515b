using System.ComponentModel;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How a calculated grid orders the competitors of its qualifying sessions. None means not set,
    /// in which case the default option of the merge is used.
    /// </summary>
    public enum GridOption
    {
        None = 0,
        [Description("Overall best time")]
        OverallBestTime = 1,
        [Description("Best in session (fastest session first)")]
        PerSessionFastestFirst = 2,
        [Description("Best in session (row by row fastest)")]
        PerSessionFastestRow = 3,
        /// <summary>
        /// Best lap times of two sessions added together.
        /// </summary>
        BestCumulativeLaptimeTwoSessions = 4,

        /// <summary>
        /// Best lap time of the first session only.
        /// </summary>
        BestLapFirstSessionOnly = 5,

        /// <summary>
        /// By qualifying group.
        /// </summary>
        QualifyingGroupAsc = 6
    }
}
