/*
 * Ranks heat results with the most points first. It inherits the tiebreak handling and negates
 * only the points comparison, so ties still go to the same tiebreak. Its best score sums the
 * highest scores rather than the lowest.
 */
using RaceManagement.Core.Model.Tiebreaks;
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Compare results by points first (highest to lowest), then using the specified tie break
    /// </summary>
    public class PointsHighToLowComparer : PointsLowToHighComparer
    {
        public PointsHighToLowComparer( GridTiebreakBase tieBreak, int? scoresToCount )
            : base(tieBreak, scoresToCount)
        {
        }

        /// <summary>
        /// Nulls are dropped and the remaining scores are sorted highest first before summing. For
        /// example, scores 5, null, 9, 3 with ScoresToCount 2 give 9 + 5 = 14, and with no limit
        /// they give 17.
        /// </summary>
        public override double GetBestScore(CompetitorHeatResult result)
        {
            List<double> scoresDescending = result.IndividualScores
                .Where( x => x.HasValue )
                .Select( x => x.Value )
                .OrderByDescending(x => x)
                .ToList();

            if ( !scoresDescending.Any() )
            {
                return 0;
            }

            if (!ScoresToCount.HasValue)
            {
                return scoresDescending.Sum();
            }

            return scoresDescending
                .Take(ScoresToCount.Value)
                .Sum();
        }

        /// <summary>
        /// Negating reverses the order: 10 against 7 gives a positive base result, which becomes
        /// negative here, so 10 sorts first; zero stays zero.
        /// </summary>
        protected override int ComparePoints( CompetitorHeatResult x, CompetitorHeatResult y ) => base.ComparePoints(x, y) * -1;
    }
}
