/*
 * Penalises one competitor by dropping their fastest laps. It finds their result and recomputes
 * the best, second and third best laps from the laps that remain. It then moves the result down
 * the list while the session type's comparer does not rank it ahead of the next entry, renumbering
 * each displaced result.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Penalties
{
    public class DeleteBestLapsPenalty : PenaltyBase
    {
        public override void ApplyPenalty(IList<ConfirmedResult> result, PlacePenaltyMode placePenaltyMode, ApplyPenaltiesIn penaltyApplicationOrder)
        {
            // The scan starts at index 1, and positions below are set equal to the index, so the
            // list is addressed by position; if the competitor is absent, the method returns
            // without changes.
            var pos = 1;
            while (pos < result.Count && result[pos].RaceCompetitor != Competitor)
            {
                pos++;
            }
            if (pos < 0 || pos >= result.Count)
            {
                return;
            }

            var penaltyResult = result[pos];

            penaltyResult.AdjustmentType = AdjustmentType.Manual;

            // Only valid laps longer than five seconds count, fastest first.
            var allLaps = penaltyResult.Session
                .GetLapsForCompetitor(penaltyResult.RaceCompetitor)
                .Where(l => l.Status == LapStatus.Valid && l.LapTime.Time > TimeStamp.FromSeconds(5))
                .OrderBy(l => l.LapTime.Time).ToList();

            // Penalty, cast to int, is the number of fastest laps dropped: with 2, the third
            // fastest becomes the best, the fourth the second and the fifth the third. Laps that
            // do not exist give zero.
            penaltyResult.AdjustedBestLapTime = allLaps.Skip((int)Penalty).FirstOrDefault()?.LapTime.Time ?? TimeStamp.Zero;
            var secondBetter = allLaps.Skip((int)Penalty + 1).FirstOrDefault();
            penaltyResult.TrueSecondBestLapTime = secondBetter?.LapTime.Time ?? TimeStamp.Zero;
            penaltyResult.SecondBestLapNumber = secondBetter?.LapNumber ?? 0;
            var thirdBetter = allLaps.Skip((int)Penalty + 2).FirstOrDefault();
            penaltyResult.ThirdBestLapTime = thirdBetter?.LapTime.Time ?? TimeStamp.Zero;
            penaltyResult.ThirdBestLapNumber = thirdBetter?.LapNumber ?? 0;
            // Adjust positions
            for (var i = pos; i < result.Count - 1; i++)
            {
                // Detect place to insert into order
                if (penaltyResult.Session.SessionType.Compare(result[i], result[i + 1]) < 0)
                {
                    break;
                }

                // Each pass swaps with the next entry, so the penalised result sinks one place
                // until the comparer ranks it ahead.
                result[i] = result[i + 1];
                result[i].Position = (short)i;
                result[i + 1] = penaltyResult;
                penaltyResult.Position = (short)(i + 1);
            }
        }


        protected override PenaltyBase CreateClone()
        {
            return new DeleteBestLapsPenalty();
        }
    }

}
