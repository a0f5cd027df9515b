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

    /// <summary>
    /// A lap's sector times by sector number (1 for the first).
    /// </summary>
    public class CompetitorLapTimes
    {
        private readonly IReadOnlyList<LapSectorTime> _sectorTimes;

        public CompetitorLapTimes(IReadOnlyList<LapSectorTime> sectorTimes)
        {
            _sectorTimes = sectorTimes;
        }

        /// <summary>
        /// The sector's time and the loop it ends at; nulls when the lap has no such sector.
        /// </summary>
        public (TimeStamp?, Loop) GetSectorTime(int sectorNumber)
        {
            return sectorNumber >= 1 && sectorNumber <= _sectorTimes.Count
                ? (_sectorTimes[sectorNumber - 1].SectorTime, _sectorTimes[sectorNumber - 1].Loop)
                : ((TimeStamp?)null, (Loop)null);
        }

        /// <summary>
        /// The time from the start of the lap to the end of the given sector; null when a sector
        /// up to it was not timed.
        /// </summary>
        public TimeStamp? GetCumulativeSectorTime(int sectorNumber)
        {
            if (sectorNumber < 1 || sectorNumber > _sectorTimes.Count)
            {
                return null;
            }

            var total = TimeStamp.Zero;
            for (var i = 0; i < sectorNumber; i++)
            {
                if (!_sectorTimes[i].SectorTime.HasValue)
                {
                    return null;
                }

                total += _sectorTimes[i].SectorTime.Value;
            }

            return total;
        }
    }
}
