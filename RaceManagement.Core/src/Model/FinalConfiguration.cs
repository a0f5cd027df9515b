/*
 * Holds the settings for a final: a name template, a points scheme id, a grid type, a round number
 * and a grid tiebreak. The constructor stores them as given, with no checks, and private setters
 * keep them unchanged afterwards.
 */
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Model
{
    public class FinalConfiguration
    {
        public FinalConfiguration(string nameTemplate, int pointSchemeId, GridTypeBase gridType,
            short roundNumber, GridTiebreakBase gridTiebreak)
        {
            NameTemplate = nameTemplate;
            PointSchemeId = pointSchemeId;
            GridType = gridType;
            RoundNumber = roundNumber;
            GridTiebreak = gridTiebreak;
        }

        public string NameTemplate { get; private set; }
        public int PointSchemeId { get; private set; }
        public GridTypeBase GridType { get; private set; }
        public short RoundNumber { get; private set; }
        public GridTiebreakBase GridTiebreak { get; private set; }
    }
}
