/*
 * Penalty type that creates PositionPenalty instances, which move a result down a fixed number of
 * places, and accepts a value.
 */
namespace RaceManagement.Core.Model.Penalties
{
	public class PositionPenaltyType : PenaltyTypeBase
	{
		public override PenaltyBase CreatePenalty(float penaltyValue,
			RaceCompetitor competitor,
			string comment,
			bool applyToChamp,
			int? champPenalty)
		{
			return this.CreatePenalty<PositionPenalty>(
				penaltyValue,
				competitor,
				comment,
				applyToChamp,
				champPenalty);
		}

		public override bool CannotHaveValue => false;

		public override int PenaltyTypeOrder => 3;
	}
}
