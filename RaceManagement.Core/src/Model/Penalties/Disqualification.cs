/*
 * Disqualifies one competitor in a result list indexed by position. It finds the result whose
 * competitor Id matches and marks it excluded with the penalty type's code. It then moves the
 * result down while the session type's comparer does not rank it ahead of the next entry,
 * renumbering each displaced result.
 */
using System.Collections.Generic;

namespace RaceManagement.Core.Model.Penalties
{
    public class Disqualification : PenaltyBase
    {
        public override void ApplyPenalty(IList<ConfirmedResult> result, PlacePenaltyMode placePenaltyMode, ObriNo.Core.Enums.ApplyPenaltiesIn penaltyApplicationOrder)
        {
            int i = 1;
            // Matching is by Id, entries without a competitor are skipped and index 0 is never
            // examined; no match leaves the list unchanged.
            while (i < result.Count && (result[i].RaceCompetitor == null || result[i].RaceCompetitor.Id != Competitor.Id))
            {
                i++;
            }
            if (i < result.Count)
            {
                var resultToDQ = result[i];
                resultToDQ.IsExcluded = true;
                resultToDQ.ExclusionCode = Type.Code;

                // positions adjustments
                for (short newPos = (short)i; newPos < result.Count - 1; newPos++)
                {
                    // Detect place to insert into order
                    if (resultToDQ.Session.SessionType.Compare(result[newPos], result[newPos + 1]) < 0)
                    {
                        break;
                    }

                    // The excluded result always sits at newPos at this point, so each pass swaps
                    // it one place down.
                    result[newPos] = result[newPos + 1];
                    result[newPos].Position = newPos;
                    result[newPos + 1] = resultToDQ;
                    resultToDQ.Position = (short)(newPos + 1);
                }
            }
        }


        protected override PenaltyBase CreateClone()
        {
            return new Disqualification();
        }
    }
}
