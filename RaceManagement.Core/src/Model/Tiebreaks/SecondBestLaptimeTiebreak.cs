/*
 * Orders tied results by second-best lap, with missing ones last. The text shows the best lap, or
 * "No time", and adds the second-best lap in brackets for a tie.
 */
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public class SecondBestLaptimeTiebreak : GridTiebreakBase
    {
        public override string FormatQualificationText(bool isTie, CompetitorHeatResult result, TimeStamp.Precision maxPrecision)
        {
            var text = (result.BestLap.Laptime == TimeStamp.Zero) ? "No time" : result.BestLap.Laptime.ToString(maxPrecision);
            // The second-best lap is added only for a tie with a real best lap. A missing
            // second-best adds nothing, through FormatTiebreak.
            if (isTie && result.BestLap.Laptime != TimeStamp.Zero)
                text += FormatTiebreak(result.SecondBestLap?.Laptime.ToString(maxPrecision));

            // An excluded best lap gets its exclusion code appended in parentheses.
            text += (result.BestLap.IsExcluded) ? " (" + result.BestLap.ExclusionCode + ")" : string.Empty;
            return text;
        }

        public override int Compare(CompetitorHeatResult cr1, CompetitorHeatResult cr2)
        {
            if (cr1 == cr2)
                return 0;
            // A null result, or one without a second-best lap, sorts after the other. cr1 is
            // checked first.
            if (cr1 == null || !cr1.SecondBestLap.HasValue)
                return 1;
            if (cr2 == null || !cr2.SecondBestLap.HasValue)
                return -1;
            return cr1.SecondBestLap.Value.CompareTo(cr2.SecondBestLap.Value);
        }
    }
}
