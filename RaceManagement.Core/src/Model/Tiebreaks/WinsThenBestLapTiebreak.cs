/*
 * Ranks tied heat results by their number of first places, most first, then by best lap. Null
 * results go last. For a tie, the text adds the win count and the best lap time after the points.
 */
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public class WinsThenBestLapTiebreak : GridTiebreakBase
    {
        public override int Compare(CompetitorHeatResult cr1,
            CompetitorHeatResult cr2)
        {
            if (cr1 == cr2)
                return 0;
            if (cr1 == null)
                return 1;
            if (cr2 == null)
                return -1;
            var cr1Wins = cr1.Results.Count(r => r.Position == 1);
            var cr2Wins = cr2.Results.Count(r => r.Position == 1);

            // The operands are reversed so that more wins sort first. cr1 with 2 wins against cr2
            // with 1 gives 1.CompareTo(2) = -1, placing cr1 ahead.
            if (cr1Wins != cr2Wins)
                return cr2Wins.CompareTo(cr1Wins);

            return cr1.BestLap.CompareTo(cr2.BestLap);
        }

        public override string FormatQualificationText(bool isTie,
            CompetitorHeatResult result, TimeStamp.Precision maxPrecision)
        {
            if (!isTie)
                return result.BestPoints + " pts";

            // Produces the points followed by "(wins: N " and then the best lap time at the given
            // precision.
            return
                $@"{result.BestPoints} pts (wins: {result.Results.Count(r => r.Position == 1)} {result
                    .BestLap
                    .Laptime.ToString(maxPrecision)})";
        }

        public override string ToString()
        {
            return "Wins then best lap";
        }
    }
}
