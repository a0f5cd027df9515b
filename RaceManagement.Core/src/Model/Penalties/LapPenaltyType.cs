
/*
 * Penalty type that builds a LapPenalty through the base class's generic CreatePenalty, allows a
 * penalty value because CannotHaveValue is false, and reports a PenaltyTypeOrder of 7.
 */
namespace RaceManagement.Core.Model.Penalties
{
    public class LapPenaltyType : PenaltyTypeBase
    {
        public override PenaltyBase CreatePenalty(float penaltyValue, RaceCompetitor competitor, string comment, bool applyToChamp, int? champPenalty)
        {
            return CreatePenalty<LapPenalty>(penaltyValue, competitor, comment, applyToChamp, champPenalty);
        }

        public override bool CannotHaveValue
        {
            get { return false; }
        }

        public override int PenaltyTypeOrder
        {
            get { return 7; }
        }
    }
}
