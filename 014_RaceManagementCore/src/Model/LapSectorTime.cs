using System.Collections.Generic;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// The time from the previous timing line to one loop within a lap, with the crossings seen
    /// there.
    /// </summary>
    public class LapSectorTime
    {
        public LapSectorTime(Loop loop, TimeStamp? sectorTime, IReadOnlyList<SectorData> data)
        {
            Loop = loop;
            SectorTime = sectorTime;
            Data = data;
        }

        public Loop Loop { get; }

        public TimeStamp? SectorTime { get; }

        public IReadOnlyList<SectorData> Data { get; }
    }

    /// <summary>
    /// One crossing of a sector loop: when, the sector time it gave, and the reading's quality.
    /// </summary>
    public class SectorData
    {
        public SectorData(TimeStamp timestamp, TimeStamp? sectorTime, short hits, double signal)
        {
            Timestamp = timestamp;
            SectorTime = sectorTime;
            Hits = hits;
            Signal = signal;
        }

        public TimeStamp Timestamp { get; }

        public TimeStamp? SectorTime { get; }

        public short Hits { get; }

        public double Signal { get; }
    }
}
