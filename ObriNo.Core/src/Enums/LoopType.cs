using System;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// What a timing loop is used for. A loop can combine several uses, such as a pit loop that
    /// also counts laps.
    /// </summary>
    [Flags]
    public enum LoopType
    {
        StartLine = 1,
        FinishLine = 2,
        /// <summary>
        /// Start and finish on one loop.
        /// </summary>
        StartFinish = 3,

        /// <summary>
        /// A sector loop.
        /// </summary>
        Sectors = 4,

        PitEntry = 8,
        PitExit = 16,
        /// <summary>
        /// Pit entry and pit exit.
        /// </summary>
        PitLoop = 24,

        /// <summary>
        /// A loop only used to match transponders to competitors.
        /// </summary>
        Assignment = 32
    }
}
