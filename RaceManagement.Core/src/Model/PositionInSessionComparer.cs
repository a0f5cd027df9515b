using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Orders heat results by where each competitor finished in their own qualifying session.
    /// Fastest-session-first puts the whole fastest session ahead; row by row takes each
    /// session's first, then each session's second, with faster sessions first in a row; by
    /// group takes the sessions in their own order. No time comes last.
    /// </summary>
    public class PositionInSessionComparer : ICompetitorHeatResultComparer
    {
        private readonly GridOption _option;
        private readonly Func<CompetitorHeatResult, LapInfo> _lapTimeSelector;

        public PositionInSessionComparer(GridOption option, Func<CompetitorHeatResult, LapInfo> lapTimeSelector)
        {
            _option = option;
            _lapTimeSelector = lapTimeSelector;
            Tiebreak = new WhenSetLaptimeTiebreak { LapTimeSelector = lapTimeSelector };
        }

        public GridTiebreakBase Tiebreak { get; }

        public double GetBestScore(CompetitorHeatResult result)
        {
            return _lapTimeSelector(result).Position;
        }

        public string FormatValue(CompetitorHeatResult.Result result)
        {
            return result.FormattedPosition;
        }

        public int Compare(CompetitorHeatResult x, CompetitorHeatResult y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return 1;
            if (y == null) return -1;

            var lx = _lapTimeSelector(x);
            var ly = _lapTimeSelector(y);
            var xTimed = lx.Laptime > TimeStamp.Zero;
            var yTimed = ly.Laptime > TimeStamp.Zero;
            if (xTimed != yTimed) return yTimed.CompareTo(xTimed);

            int result;
            switch (_option)
            {
                case GridOption.PerSessionFastestRow:
                    result = lx.Position.CompareTo(ly.Position);
                    if (result == 0) result = CompareSessions(lx, ly);
                    break;
                case GridOption.QualifyingGroupAsc:
                    result = lx.SessionIndex.CompareTo(ly.SessionIndex);
                    if (result == 0) result = lx.Position.CompareTo(ly.Position);
                    break;
                default:
                    result = CompareSessions(lx, ly);
                    if (result == 0) result = lx.Position.CompareTo(ly.Position);
                    break;
            }

            return result != 0 ? result : lx.CompareTo(ly);
        }

        private static int CompareSessions(LapInfo x, LapInfo y)
        {
            var bySessionBest = x.SessionBestLapTime.CompareTo(y.SessionBestLapTime);
            return bySessionBest != 0 ? bySessionBest : x.SessionIndex.CompareTo(y.SessionIndex);
        }
    }
}
