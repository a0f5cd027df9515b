using System.Collections.Generic;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Penalties
{
	/// <summary>
	/// Moves the competitor down a fixed number of places regardless of class.
	/// </summary>
	public class PositionPenalty : PenaltyBase
	{
		public override void ApplyPenalty(IList<ConfirmedResult> result, PlacePenaltyMode placePenaltyMode, ApplyPenaltiesIn penaltyApplicationOrder)
		{
			var penaltyPosition = 1;
			while (penaltyPosition < result.Count && result[penaltyPosition].RaceCompetitor != this.Competitor)
			{
				penaltyPosition++;
			}

			if (penaltyPosition < 0 || penaltyPosition >= result.Count)
			{
				return;
			}

			var confirmedResult = result[penaltyPosition];
			if (confirmedResult.OriginalPosition == null)
			{
				confirmedResult.OriginalPosition = confirmedResult.Position;
			}

			// Accumulated before moving so the LIFO check compares against the updated total.
			confirmedResult.PlacePenalties += (int)this.Penalty;

			var placesToPenalise = (int)this.Penalty;
			var swapPosition = (short)penaltyPosition;
			// One swap per place; fewer if the movement is blocked early.
			for (var i = 0; i < placesToPenalise; i++)
			{
				if (swapPosition >= result.Count - 1
					|| result[swapPosition + 1].IsExcluded
					|| placePenaltyMode == PlacePenaltyMode.InFrontOfNonStarters && !result[swapPosition + 1].Starter
					|| placePenaltyMode == PlacePenaltyMode.InFrontOfNonFinishers && !result[swapPosition + 1].Finisher)
				{
					// at the end of results - no where to go
					break;
				}

				if (penaltyApplicationOrder == ApplyPenaltiesIn.RaceFinish)
				{
					// if the competitor we are about to swap with was originally behind and has the same place penalties, stop the penalty movement
					// penalties are removed in the opposite order that they are added
					if (result[swapPosition + 1].OriginalPosition > confirmedResult.OriginalPosition
						&& result[swapPosition + 1].PlacePenalties == confirmedResult.PlacePenalties)
					{
						break;
					}
				}

				result[swapPosition] = result[swapPosition + 1];
				result[swapPosition].Position = swapPosition;
				result[swapPosition + 1] = confirmedResult;
				confirmedResult.Position = (short)(swapPosition + 1);
				swapPosition++;
			}
		}

		protected override PenaltyBase CreateClone()
		{
			return new PositionPenalty();
		}
	}
}
