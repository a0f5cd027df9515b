/*
 * Penalty type that creates PositionInClassPenalty instances and accepts a value.
 */
namespace RaceManagement.Core.Model.Penalties
{
	public class PositionInClassPenaltyType : PenaltyTypeBase
	{
		public override PenaltyBase CreatePenalty(float penaltyValue,
			RaceCompetitor competitor,
			string comment,
			bool applyToChamp,
			int? champPenalty)
		{
			return this.CreatePenalty<PositionInClassPenalty>(
				penaltyValue,
				competitor,
				comment,
				applyToChamp,
				champPenalty);
		}

		public override bool CannotHaveValue => false;

		/// <summary>
		/// Order key 4, between the position type's 3 and the time type's 5.
		/// </summary>
		public override int PenaltyTypeOrder => 4;
	}
}
