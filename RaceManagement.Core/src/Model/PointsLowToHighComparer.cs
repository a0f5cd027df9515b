/*
 * Orders heat results by points, lowest first, and settles equal points with a tiebreak. The best
 * score sums the lowest non-null scores, limited to a given count. Subclasses reverse the order by
 * overriding the points comparison and score selection.
 */
using RaceManagement.Core.Model.Tiebreaks;
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Compare results by points first (lowest to highest), then using the specified tie break
    /// </summary>
    public class PointsLowToHighComparer : ICompetitorHeatResultComparer, IComparer<CompetitorHeatResult>
    {
        public PointsLowToHighComparer( GridTiebreakBase tieBreak, int? scoresToCount)
        {
            // With no tiebreak given, wins then best lap is used, so Compare always has one.
            Tiebreak = tieBreak ?? new WinsThenBestLapTiebreak();
            ScoresToCount = scoresToCount;
        }

        public GridTiebreakBase Tiebreak { get; }
        public int? ScoresToCount { get; }

        public string FormatValue(CompetitorHeatResult.Result r) => $"{r.FormattedPosition}, {r.HeatPoints}pts";

        /// <summary>
        /// Null scores are skipped. For scores 4, 2, 7 with ScoresToCount 2 the sum is 2 + 4 = 6. A
        /// limit larger than the list sums all of them, and no scores gives 0.
        /// </summary>
        public virtual double GetBestScore(CompetitorHeatResult result)
        {
            List<double> scoresAscending = result.IndividualScores
                .Where( x => x.HasValue )
                .Select( x => x.Value )
                .OrderBy(x => x)
                .ToList();

            if ( !scoresAscending.Any() )
            {
                return 0;
            }

            if (!ScoresToCount.HasValue)
            {
                return scoresAscending.Sum();
            }

            return scoresAscending
                .Take(ScoresToCount.Value)
                .Sum();
        }

        /// <summary>
        /// Points decide first, and the tiebreak is consulted only on an exact tie, so it never
        /// overrides a points difference.
        /// </summary>
        public virtual int Compare(CompetitorHeatResult x, CompetitorHeatResult y)
        {
            int gridPositionComparison = ComparePoints(x, y);

            // What if points are equal?
            if (gridPositionComparison == 0)
            {
                //we need to tie break
                gridPositionComparison = Tiebreak.Compare(x, y);
            }

            return gridPositionComparison;
        }

        /// <summary>
        /// Compares each result's BestPoints value, which is not this class's GetBestScore, in
        /// ascending order.
        /// </summary>
        protected virtual int ComparePoints( CompetitorHeatResult x, CompetitorHeatResult y ) => x.BestPoints.CompareTo( y.BestPoints );
    }
}
