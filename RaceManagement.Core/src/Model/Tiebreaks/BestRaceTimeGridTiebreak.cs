/*
 * Breaks ties using each competitor's best heat run, meaning the result with the shortest positive
 * race time and at least one lap. More laps rank first, then the shorter race time. A competitor
 * with no such run ranks after one who has one.
 */
using ObriNo.Core.Model;
using System.Linq;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public class BestRaceTimeGridTiebreak : GridTiebreakBase
    {
        public override string FormatQualificationText(bool isTie, CompetitorHeatResult result, TimeStamp.Precision maxPrecision)
        {
            // Uses the same selection as Compare, so the text shows the run that broke the tie.
            // With no qualifying run, only the points are shown.
            var bestResult = result.Results.Select(r => r).Where(r => r.RaceTime > TimeStamp.Zero && r.Laps > 0).OrderBy(r => r.RaceTime).FirstOrDefault();

            if (!isTie || bestResult == null)
                return result.BestPoints + " pts";
            
            return $"{result.BestPoints} pts ({bestResult.Laps}L, { bestResult.RaceTime?.ToString(maxPrecision) ?? ""})";
        }
        public override int Compare(CompetitorHeatResult x, CompetitorHeatResult y)
        {
            // The run is picked by time alone, not by laps. For example, runs of 5 laps in 3:10
            // and 6 laps in 3:40 pick the 3:10 run.
            var xResult = x.Results.Select(r => r).Where(r => r.RaceTime > TimeStamp.Zero && r.Laps > 0).OrderBy(r => r.RaceTime).FirstOrDefault();
            var yResult = y.Results.Select(r => r).Where(r => r.RaceTime > TimeStamp.Zero && r.Laps > 0).OrderBy(r => r.RaceTime).FirstOrDefault();

            if (xResult == null && yResult == null)
                return 0;

            if (xResult != null && yResult == null)
                return -1;

            if (yResult != null && xResult == null)
                return 1;

            // The operands are reversed so that more laps sort first. With x on 6 laps and y on 5,
            // 5.CompareTo(6) gives -1 and x ranks ahead.
            var compareResult = yResult.Laps.CompareTo(xResult.Laps);
            if(compareResult == 0 && xResult != null)
            {
                if (xResult.RaceTime.HasValue && yResult != null && yResult.RaceTime.HasValue)
                    compareResult = xResult.RaceTime.Value.CompareTo(yResult.RaceTime.Value);
            }

            return compareResult;
        }

        public override string ToString()
        {
            return "Best race time";
        }
    }
}
