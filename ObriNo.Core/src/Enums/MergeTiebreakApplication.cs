using System;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Which session results of a competitor a merge tiebreak looks at.
    /// </summary>
    [Flags]
    public enum MergeTiebreakApplication
    {
        None = 0,
        /// <summary>
        /// The dropped results.
        /// </summary>
        Dropped = 1,

        /// <summary>
        /// The counted results.
        /// </summary>
        NotDropped = 2,

        /// <summary>
        /// All results.
        /// </summary>
        Both = 3
    }
}
