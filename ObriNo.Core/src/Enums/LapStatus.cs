using System.ComponentModel;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Status of a lap, or of one competitor on a lap. The numbers match PassingStatus (see
    /// EnumExtensions.ToLapStatus), so a lap status converts to the status of its passings and
    /// back.
    /// </summary>
    public enum LapStatus
    {
        /// <summary>
        /// A lap before the start, such as a formation lap.
        /// </summary>
        [Description("F")]
        Regular = 0,

        /// <summary>
        /// A lap after the session ended.
        /// </summary>
        [Description("E")]
        AfterFinish = 1,

        /// <summary>
        /// A race lap that counts.
        /// </summary>
        [Description("L")]
        Valid = 2,

        /// <summary>
        /// A lap under a red flag.
        /// </summary>
        [Description("R")]
        RedFlag = 3,

        /// <summary>
        /// Ignored; shown as deleted and never counted as a best lap.
        /// </summary>
        Ignored = 6,

        /// <summary>
        /// Confirmed as not counting.
        /// </summary>
        Invalid = 9,

        /// <summary>
        /// A slow down lap after the chequered flag.
        /// </summary>
        [Description("S")]
        SlowDown = 10,

        /// <summary>
        /// The last lap, run after the chequered flag was shown.
        /// </summary>
        [Description("C")]
        Checkered = 11,

        /// <summary>
        /// The lap on which a red flag restart is run.
        /// </summary>
        RedFlagStart = 12,

        /// <summary>
        /// The lap counts but its time is disallowed.
        /// </summary>
        LapTimeDisallowed = 13,

        /// <summary>
        /// The lap was lost to a timing malfunction.
        /// </summary>
        Malfunction = 14,

        /// <summary>
        /// The lap was missed by the timing.
        /// </summary>
        Missed = 15,

        /// <summary>
        /// A competitor lap with this status takes the status of its lap.
        /// </summary>
        Unknown = 16
    }
}
