/*
 * Ranks competitors' heat results by a lap time picked through a caller-supplied selector, and
 * hands equal times to a tiebreak. A second selector picks the time shown for one result, and that
 * time is formatted at the given precision.
 */
using System;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Orders heat results by the selected lap time, fastest first and no time last; equal times
    /// go to the tiebreak.
    /// </summary>
    public class BestLaptimeComparer : ICompetitorHeatResultComparer
    {
        private readonly Func<CompetitorHeatResult, LapInfo> _lapTimeSelector;
        private readonly Func<CompetitorHeatResult.Result, TimeStamp> _resultTimeSelector;
        private readonly TimeStamp.Precision _precision;

        public BestLaptimeComparer(GridTiebreakBase tiebreak, int? scoresToCount, Func<CompetitorHeatResult, LapInfo> lapTimeSelector,
            Func<CompetitorHeatResult.Result, TimeStamp> resultTimeSelector, TimeStamp.Precision precision)
        {
            // With no tiebreak given, WhenSetLaptimeTiebreak is used, so Tiebreak is never null.
            Tiebreak = tiebreak ?? new WhenSetLaptimeTiebreak();
            ScoresToCount = scoresToCount;
            _lapTimeSelector = lapTimeSelector;
            _resultTimeSelector = resultTimeSelector;
            _precision = precision;
        }

        public GridTiebreakBase Tiebreak { get; }

        public int? ScoresToCount { get; }

        public double GetBestScore(CompetitorHeatResult result)
        {
            // The best score is the selected lap's time as a double, not a points total.
            return _lapTimeSelector(result).Laptime.DoubleValue;
        }

        public string FormatValue(CompetitorHeatResult.Result result)
        {
            var time = _resultTimeSelector(result);
            // A zero time shows as "No time" instead of a formatted zero.
            return time == TimeStamp.Zero ? "No time" : time.ToString(_precision);
        }

        public int Compare(CompetitorHeatResult x, CompetitorHeatResult y)
        {
            // A null result sorts after any non-null one. Compare(null, r) gives 1 and Compare(r,
            // null) gives -1.
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return 1;
            if (y == null) return -1;

            var byTime = _lapTimeSelector(x).CompareTo(_lapTimeSelector(y));
            return byTime != 0 ? byTime : Tiebreak.Compare(x, y);
        }
    }
}
