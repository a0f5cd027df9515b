/*
 * Builds a comparison that orders competitors' championship scores from the championship and the
 * number of rounds to count.
 */
using RaceManagement.Core.Model.Championships;
using System;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public interface IChampTiebreak
    {
        Comparison<CompetitorChampScores> CreateComparison(Championship champClass, int numberOfRoundsToCount);
    }
}
