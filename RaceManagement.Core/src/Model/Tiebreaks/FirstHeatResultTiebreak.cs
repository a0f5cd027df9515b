/*
 * Breaks ties by comparing finishing positions heat by heat in Results order, lower position
 * first. The first differing heat decides. A competitor who has run out of results ranks after one
 * who still has a result at that index. When both run out, the result is 0.
 */
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public class FirstHeatResultTiebreak : GridTiebreakBase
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

            var c1 = cr1.Results.FirstOrDefault();
            var c2 = cr2.Results.FirstOrDefault();

            int returnValue = 0;
            int i = 0;
            // The first repeat re-reads the first result because Skip starts at 0. For example,
            // [2,1] against [2,3] compares 2 with 2 twice, then 1 with 3, giving -1.
            while (returnValue == 0 && (c1 != null || c2 != null))
            {
                returnValue = Compare(c1, c2);
                if (returnValue == 0)
                {
                    c1 = cr1.Results.Skip(i).FirstOrDefault();
                    c2 = cr2.Results.Skip(i).FirstOrDefault();
                    i++;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Null means there is no result at this heat index. A present result beats a missing one,
        /// and otherwise the lower position wins.
        /// </summary>
        private int Compare(CompetitorHeatResult.Result c1, CompetitorHeatResult.Result c2)
        {
            if (c1 == null && c2 == null)
                return 0;
            if (c2 == null)
                return -1;
            if (c1 == null)
                return 1;
            return c1.Position.CompareTo(c2.Position);
        }

        public override string FormatQualificationText(bool isTie,
            CompetitorHeatResult result, TimeStamp.Precision maxPrecision)
        {
            // The tie text shows the first heat's position in brackets, or "-" when there are no
            // results.
            if (isTie)
            {
                var tiedResult = result.Results.FirstOrDefault();
                var position = (tiedResult == null) ? "-" : tiedResult.Position.ToString();
                return $@"{result.BestPoints} pts{FormatTiebreak(position)}";
            }

            return result.BestPoints + " pts";
        }
        public override string ToString()
        {
            return "First heat finishing position";
        }
    }
}
