/*
 * Ranks tied heat results by best lap, then by when that lap was set. A null result sorts after
 * any real one, and two identical references compare as equal.
 */
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public class BestLapTiebreak : GridTiebreakBase
    {
        public override int Compare(CompetitorHeatResult cr1, CompetitorHeatResult cr2)
        {
            if (cr1 == cr2)
                return 0;
            if (cr1 == null)
                return 1;
            if (cr2 == null)
                return -1;
            var bestLapCompare = cr1.BestLap.CompareTo(cr2.BestLap);
            if (bestLapCompare != 0)
            {
                return bestLapCompare;
            }

            // Equal best laps go to the one with the smaller lap timestamp, which is the one set
            // first.
            return cr1.BestLap.LapTimestamp.CompareTo(cr2.BestLap.LapTimestamp);
        }

        /// <summary>
        /// Only a tie adds the best lap time, in parentheses after the points.
        /// </summary>
        public override string FormatQualificationText(bool isTie, CompetitorHeatResult result, TimeStamp.Precision maxPrecision)
        {
            if (!isTie)
                return result.BestPoints + " pts";
            return $@"{result.BestPoints} pts ({result.BestLap.Laptime.ToString(maxPrecision)})";
        }

        public override string ToString()
        {
            return "Best lap";
        }
    }
}
