/*
 * Holds one track's timing settings: track id and name, an optional minimum lap time, the starting
 * lap number and the clock start mode.
 */
using ObriNo.Core.Enums;

namespace ObriNo.Core.Model
{
    public class SessionTimingConfiguration
    {
        public int TrackId { get; set; }

        public string TrackName { get; set; }


        public TimeStamp? MinimumLaptime { get; set; }
        public int StartLapNumber { get; set; }

        public ClockStartMode ClockStartMode { get; set; }
    }
}
