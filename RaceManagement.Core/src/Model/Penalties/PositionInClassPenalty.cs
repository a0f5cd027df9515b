/*
 * Moves a competitor's result down by a number of places, counting only rivals in the same class
 * and passing other-class results freely. The first penalty records the original position, and
 * PlacePenalties accumulates across penalties. When penalties are applied in race-finish order,
 * this stops a penalised result from dropping behind a same-class rival that was originally behind
 * it with at least as many place penalties.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Penalties
{
	public class PositionInClassPenalty : PenaltyBase
	{
		public override void ApplyPenalty(
			IList<ConfirmedResult> result,
			PlacePenaltyMode placePenaltyMode,
			ApplyPenaltiesIn penaltyApplicationOrder)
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

			confirmedResult.PlacePenalties += (int)this.Penalty;

			var placesToPenalise = (int)this.Penalty;
			var swapPosition = (short)penaltyPosition;
			var penaltiesServed = 0;
			// while there are results  below the penalised competitor
			while (penaltiesServed < placesToPenalise)
			{
				// Movement halts at the end of the list, before an excluded row, or before a
				// non-starter or non-finisher when the mode requires staying in front of them.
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
					if (result[swapPosition + 1].ClassCode == confirmedResult.ClassCode
						&& result[swapPosition + 1].OriginalPosition > confirmedResult.OriginalPosition
						&& result[swapPosition + 1].PlacePenalties >= confirmedResult.PlacePenalties)
					{
						break;
					}
				}

				result[swapPosition] = result[swapPosition + 1];
				result[swapPosition].Position = swapPosition;
				result[swapPosition + 1] = confirmedResult;
				confirmedResult.Position = (short)(swapPosition + 1);
				// Only passing a same-class result uses up a place: with penalty 2 and classes A,
				// B, A below, three swaps occur.
				if (result[swapPosition].ClassCode == confirmedResult.ClassCode)
				{
					penaltiesServed++;
				}

				swapPosition++;
			}
		}

		protected override PenaltyBase CreateClone()
		{
			return new PositionInClassPenalty();
		}
	}
}
