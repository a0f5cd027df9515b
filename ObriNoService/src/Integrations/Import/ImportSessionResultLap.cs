using System;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// One valid lap of a session result; times are in milliseconds.
    /// </summary>
    public class ImportSessionResultLap
    {
        public int LapNumber { get; set; }

        public long LapTime { get; set; }

        /// <summary>
        /// Time of day the lap ended.
        /// </summary>
        public DateTime Time { get; set; }

        public long[] SectorTimes { get; set; }
    }
}
