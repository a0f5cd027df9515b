/*
 * Marks one competitor's result as excluded and stamps it with the penalty type's code. It then
 * sinks that result down the list, one swap at a time, until the session type's comparer ranks it
 * ahead of the next row, and renumbers each result it passes.
 */
using System.Collections.Generic;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Penalties
{
	public class Exclusion : PenaltyBase
	{
		public override void ApplyPenalty(
			IList<ConfirmedResult> result,
			PlacePenaltyMode placePenaltyMode,
			ApplyPenaltiesIn penaltyApplicationOrder)
		{
			var penaltyPosition = 1;
			// Searches from index 1 by competitor Id and passes over rows with no competitor; when
			// nothing matches, the list is left unchanged.
			while (penaltyPosition < result.Count
				&& (result[penaltyPosition].RaceCompetitor == null || result[penaltyPosition].RaceCompetitor.Id != this.Competitor.Id))
			{
				penaltyPosition++;
			}

			if (penaltyPosition < result.Count)
			{
				var confirmedResult = result[penaltyPosition];
				confirmedResult.IsExcluded = true;
				confirmedResult.ExclusionCode = this.Type.Code;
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
		}

		protected override PenaltyBase CreateClone()
		{
			return new Exclusion();
		}
	}
}
