/*
 * Penalty type that builds an Exclusion, not an ExclusionFromMeeting, through the base
 * CreatePenalty helper, takes no penalty value, and reports a PenaltyTypeOrder of 1.
 */
namespace RaceManagement.Core.Model.Penalties
{
    public class ExclusionPenaltyType : PenaltyTypeBase
    {
        public override PenaltyBase CreatePenalty(float penaltyValue, RaceCompetitor competitor, string comment, bool applyToChamp, int? champPenalty)
        {
            return CreatePenalty<Exclusion>(penaltyValue, competitor, comment, applyToChamp, champPenalty);
        }

        public override bool CannotHaveValue
        {
            get { return true; }
        }

        public override int PenaltyTypeOrder
        {
            get { return 1; }
        }
    }
}
