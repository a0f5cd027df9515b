/*
 * Penalty type that builds a Disqualification through the base class's generic CreatePenalty,
 * takes no penalty value because CannotHaveValue is true, and reports a PenaltyTypeOrder of 2.
 */
using System.Xml.Serialization;

namespace RaceManagement.Core.Model.Penalties
{
    public class DisqualificationPenaltyType : PenaltyTypeBase
    {
        public override PenaltyBase CreatePenalty(float penaltyValue, RaceCompetitor competitor, string comment, bool applyToChamp, int? champPenalty)
        {
            return CreatePenalty<Disqualification>(penaltyValue, competitor, comment, applyToChamp, champPenalty);
        }

        public override bool CannotHaveValue
        {
            get { return true; }
        }

        public override int PenaltyTypeOrder
        {
            get { return 2; }
        }
    }
}
