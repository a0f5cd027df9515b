/*
 * Penalty type that builds a DeleteBestLapsPenalty through the base class's generic CreatePenalty,
 * allows a penalty value because CannotHaveValue is false, and reports a PenaltyTypeOrder of 9.
 */
namespace RaceManagement.Core.Model.Penalties
{
    public class DeleteBestLapsPenaltyType : PenaltyTypeBase
    {
        public override PenaltyBase CreatePenalty(float penaltyValue, RaceCompetitor competitor, string comment, bool applyToChamp, int? champPenalty)
        {
            return CreatePenalty<DeleteBestLapsPenalty>(penaltyValue, competitor, comment, applyToChamp, champPenalty);
        }

        public override bool CannotHaveValue
        {
            get { return false; }
        }

        public override int PenaltyTypeOrder
        {
            get { return 9; }
        }
    }
}
