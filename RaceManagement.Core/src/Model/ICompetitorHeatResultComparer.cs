using System.Collections.Generic;
using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Orders competitors' heat results for a grid: works out each one's best score, compares
    /// them, and breaks ties with its tiebreak.
    /// </summary>
    public interface ICompetitorHeatResultComparer : IComparer<CompetitorHeatResult>
    {
        GridTiebreakBase Tiebreak { get; }

        double GetBestScore(CompetitorHeatResult result);

        /// <summary>
        /// How one heat result shows in the qualification breakdown.
        /// </summary>
        string FormatValue(CompetitorHeatResult.Result result);
    }
}
