/*
 * Ranks tied heat results by qualifying time, fastest first. A null result, or one with no
 * qualifying time, sorts after the other.
 */
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public class BestQualifyingTimeTiebreak : GridTiebreakBase
    {
        public override int Compare(
            CompetitorHeatResult cr1, CompetitorHeatResult cr2)
        {
            if (cr1 == cr2)
                return 0;
            // cr1 is checked first, so when neither result has a time the call returns 1 rather
            // than 0.
            if (!(cr1?.QualifyingTime.HasValue ?? false))
                return 1;
            if (!(cr2?.QualifyingTime.HasValue ?? false))
                return -1;
            return cr1.QualifyingTime.Value.CompareTo(cr2.QualifyingTime.Value);
        }

        public override string FormatQualificationText(bool isTie,
            CompetitorHeatResult result, TimeStamp.Precision maxPrecision)
        {
            if (!isTie)
                return result.BestPoints + " pts";

            // FormatTiebreak returns an empty string for a missing qualifying time, so the text is
            // then just the points.
            return $@"{result.BestPoints} pts{FormatTiebreak(result.QualifyingTime?.ToString(maxPrecision))}";
        }
        public override string ToString()
        {
            return "Best qualifying time";
        }
    }
}
