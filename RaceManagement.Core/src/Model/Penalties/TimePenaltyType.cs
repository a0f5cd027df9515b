/*
 * Penalty type that creates TimePenalty instances, which add time and then reposition the result.
 */
namespace RaceManagement.Core.Model.Penalties
{
	public class TimePenaltyType : PenaltyTypeBase
	{
		public override PenaltyBase CreatePenalty(float penaltyValue,
			RaceCompetitor competitor,
			string comment,
			bool applyToChamp,
			int? champPenalty)
		{
			return this.CreatePenalty<TimePenalty>(
				penaltyValue,
				competitor,
				comment,
				applyToChamp,
				champPenalty);
		}

		public override bool CannotHaveValue => false;

		/// <summary>
		/// Order key 5, after both position types.
		/// </summary>
		public override int PenaltyTypeOrder => 5;
	}
}
