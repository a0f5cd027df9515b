/*
 * Penalty type that creates PointPenalty instances and accepts a value.
 */
namespace RaceManagement.Core.Model.Penalties
{
	public class PointPenaltyType : PenaltyTypeBase
	{
		public override PenaltyBase CreatePenalty(float penaltyValue,
			RaceCompetitor competitor,
			string comment,
			bool applyToChamp,
			int? champPenalty)
		{
			return this.CreatePenalty<PointPenalty>(
				penaltyValue,
				competitor,
				comment,
				applyToChamp,
				champPenalty);
		}

		public override bool CannotHaveValue => false;

		/// <summary>
		/// Order key 6, the highest among the position, class, time and point types.
		/// </summary>
		public override int PenaltyTypeOrder => 6;
	}
}
