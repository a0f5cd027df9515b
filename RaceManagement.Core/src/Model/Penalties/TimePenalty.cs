/*
 * Adds the penalty value as time to one competitor's result. It then sinks that result down the
 * list while the session type's comparer does not rank it ahead of the next row, setting Position
 * to each list index it takes.
 */
using System.Collections.Generic;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Penalties
{
	public class TimePenalty : PenaltyBase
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
			// Race sessions add the penalty to race time, and every other session type adds it to
			// the best-lap time instead.
			if (confirmedResult.Session.SessionType.IsRace)
			{
				confirmedResult.RaceTimePenalty = confirmedResult.RaceTimePenalty.Add(new TimeStamp(this.Penalty));
			}
			else if (!confirmedResult.Session.SessionType.IsRace)
			{
				confirmedResult.BestLaptimePenalty = confirmedResult.BestLaptimePenalty.Add(new TimeStamp(this.Penalty));
			}

			// Movement is only downward, so a row that ranks better after the change keeps its
			// place.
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
			return new TimePenalty();
		}
	}
}
