using System;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// One lap time a competitor set in a qualifying session, with where it came from. Ordered by
    /// lap time, with no time (zero) after every real time.
    /// </summary>
    public struct LapInfo : IComparable<LapInfo>
    {
        public LapInfo(TimeStamp laptime, int lapNumber, TimeStamp lapTimestamp, bool isExcluded, string exclusionCode, int sessionIndex, short position, TimeStamp sessionBestLapTime)
        {
            Laptime = laptime;
            LapNumber = lapNumber;
            LapTimestamp = lapTimestamp;
            IsExcluded = isExcluded;
            ExclusionCode = exclusionCode;
            SessionIndex = sessionIndex;
            Position = position;
            SessionBestLapTime = sessionBestLapTime;
        }

        public TimeStamp Laptime { get; }
        public int LapNumber { get; }
        public TimeStamp LapTimestamp { get; }
        public bool IsExcluded { get; }
        public string ExclusionCode { get; }
        public int SessionIndex { get; }

        /// <summary>
        /// The finishing position in the session the time was set in.
        /// </summary>
        public short Position { get; }

        /// <summary>
        /// The fastest lap anyone set in that session.
        /// </summary>
        public TimeStamp SessionBestLapTime { get; }

        public int CompareTo(LapInfo other)
        {
            if (Laptime == other.Laptime) return 0;
            if (Laptime == TimeStamp.Zero) return 1;
            if (other.Laptime == TimeStamp.Zero) return -1;
            return Laptime.CompareTo(other.Laptime);
        }
    }
}
