using System;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Where the timing of a competitor lap came from. A lap can combine several sources.
    /// </summary>
    [Flags]
    public enum LapSource
    {
        /// <summary>
        /// A transponder passing.
        /// </summary>
        Transponder = 1,

        /// <summary>
        /// A photocell input.
        /// </summary>
        Photocell = 2,

        /// <summary>
        /// A fallback time used in place of the primary timing.
        /// </summary>
        FallbackTiming = 4,

        /// <summary>
        /// A lap time entered by hand.
        /// </summary>
        Provided = 8
    }
}
