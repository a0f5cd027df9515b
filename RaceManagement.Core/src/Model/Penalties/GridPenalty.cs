/*
 * A grid penalty that leaves confirmed results untouched when applied; its clone hook returns a
 * bare instance for PenaltyBase.Clone to fill.
 */
using System.Collections.Generic;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Penalties
{
	public class GridPenalty : PenaltyBase
	{
		public override void ApplyPenalty(IList<ConfirmedResult> result, PlacePenaltyMode placePenaltyMode, ApplyPenaltiesIn penaltyApplicationOrder)
		{
			// do nothing - GridPenalties are applied before prefinal import
		}

		protected override PenaltyBase CreateClone()
		{
			return new GridPenalty();
		}
	}
}
