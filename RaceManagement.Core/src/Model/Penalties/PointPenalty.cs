/*
 * Applies a points deduction to one competitor's result without reordering the list. It sets
 * adjusted heat and championship points only for sessions that award them.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Penalties
{
	public class PointPenalty : PenaltyBase
	{
		public override void ApplyPenalty(
			IList<ConfirmedResult> result,
			PlacePenaltyMode placePenaltyMode,
			ApplyPenaltiesIn penaltyApplicationOrder)
		{
			var confirmedResult = result.FirstOrDefault(x => x != null && x.RaceCompetitor != null && x.RaceCompetitor.Id == this.Competitor.Id);
			if (confirmedResult != null)
			{
				confirmedResult.AdjustmentType = AdjustmentType.WithPenalties;
				if (confirmedResult.Session.HeatPoints.Any())
				{
					// Each adjusted value is computed from the true points, not the current
					// adjusted value, so true 20 with penalty 5 gives 15.
					confirmedResult.AdjustedHeatPoints = confirmedResult.TrueHeatPoints - (short)this.Penalty;
				}

				if (confirmedResult.Session.ChampPoints.Any())
				{
					confirmedResult.AdjustedChampPoints = confirmedResult.TrueChampPoints - (short)this.Penalty;
				}
			}
		}

		protected override PenaltyBase CreateClone()
		{
			return new PointPenalty();
		}
	}
}
