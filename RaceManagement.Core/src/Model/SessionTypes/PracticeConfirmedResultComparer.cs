using System.Collections;
using System.Collections.Generic;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Model.SessionTypes
{
    /// <summary>
    /// Orders practice results: excluded results last, then those with a best lap by its time,
    /// then the rest by grid position. Equal best laps go by the tiebreak: when set (earlier
    /// first) for WhenSetLaptimeTiebreak, otherwise by second best lap.
    /// </summary>
    public class PracticeConfirmedResultComparer : IComparer, IComparer<ConfirmedResult>
    {
        private readonly GridTiebreakBase _tiebreak;

        public PracticeConfirmedResultComparer(GridTiebreakBase tiebreak)
        {
            _tiebreak = tiebreak;
        }

        public int Compare(object x, object y)
        {
            return Compare((ConfirmedResult)x, (ConfirmedResult)y);
        }

        public int Compare(ConfirmedResult x, ConfirmedResult y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            if (x.IsExcluded != y.IsExcluded) return x.IsExcluded.CompareTo(y.IsExcluded);

            var xHasLap = x.BestLapTime > TimeStamp.Zero;
            var yHasLap = y.BestLapTime > TimeStamp.Zero;
            if (!xHasLap && !yHasLap) return x.GridPosition.CompareTo(y.GridPosition);
            if (xHasLap != yHasLap) return yHasLap.CompareTo(xHasLap);

            var byLap = x.BestLapTime.CompareTo(y.BestLapTime);
            if (byLap != 0) return byLap;

            if (_tiebreak is WhenSetLaptimeTiebreak)
            {
                return x.BestLapTimestamp.CompareTo(y.BestLapTimestamp);
            }

            var xSecond = x.SecondBestLapTime ?? TimeStamp.Zero;
            var ySecond = y.SecondBestLapTime ?? TimeStamp.Zero;
            if (xSecond == TimeStamp.Zero || ySecond == TimeStamp.Zero) return ySecond.CompareTo(xSecond);
            return xSecond.CompareTo(ySecond);
        }
    }
}
