/*
 * Adds the penalty value as extra laps to one competitor's result. It then moves that result
 * toward the end of the list, one swap at a time, while the session type's comparer does not rank
 * it ahead of the next row.
 */
using System.Collections.Generic;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Penalties
{
	public class LapPenalty : PenaltyBase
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
			// The float penalty is truncated to short, so a value of 1.9 adds one lap.
			confirmedResult.LapPenalty += (short)this.Penalty;

			for (var swapPosition = (short)penaltyPosition; swapPosition < result.Count - 1; swapPosition++)
			{
				if (confirmedResult.Session.SessionType.Compare(result[swapPosition], result[swapPosition + 1]) < 0)
				{
					break;
				}

				result[swapPosition] = result[swapPosition + 1];
				result[swapPosition].Position = swapPosition;
				result[swapPosition + 1] = confirmedResult;
				confirmedResult.Position = (short)(swapPosition + 1);
			}
		}

		protected override PenaltyBase CreateClone()
		{
			return new LapPenalty();
		}
	}
}
