/*
 * Orders and formats practice standings by best lap time. SortResult sorts confirmed results with
 * the shared comparer, then numbers positions and fills Gap and Split from best-lap differences.
 * Compare uses the same comparer, so a single comparison agrees with the sort. Live entrants are
 * ordered by SortRunningOrder, which SortFormationOrder reuses, and both FormatGap overloads give
 * a best-lap difference or "-".
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ObriNo.Core.Enums;
using ObriNo.Core.Model;

using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Model.SessionTypes
{
    public class Practice : SessionTypeBase
    {
        /// <summary>
        /// One static comparer instance serves both Compare and SortResult, so a pairwise
        /// comparison and a full sort rank results the same way.
        /// </summary>
        private static readonly PracticeConfirmedResultComparer ResultComparer =
            new PracticeConfirmedResultComparer(new WhenSetLaptimeTiebreak());

        public override bool ExcludeFirstLapFromBestLaps => false;

        public override bool IsRace => false;

        public override int Compare(ConfirmedResult cr1, ConfirmedResult cr2)
        {
            return ResultComparer.Compare(cr1, cr2);
        }

        protected override RaceTimeBasedOn RaceTimeCalculation => RaceTimeBasedOn.FirstPassingTime;

        public override void SortResult(IList<ConfirmedResult> result, TimeStamp.Precision precision)
        {
            // ArrayList.Adapter wraps the list rather than copying it, so the non-generic comparer
            // sorts the caller's list in place; null entries stay in the list and are skipped
            // below.
            ArrayList.Adapter((IList)result).Sort((IComparer)ResultComparer);

            short position = 1;
            ConfirmedResult leader = null;
            ConfirmedResult prev = null;
            foreach (ConfirmedResult item in result)
            {
                if (item != null)
                {
                    item.Position = position++;

                    if (leader == null)
                    {
                        // The first non-null result after sorting is the leader and shows no gap
                        // or split.
                        item.Gap = string.Empty;
                        item.Split = string.Empty;
                        leader = item;
                    }
                    else
                    {
                        // Gap is measured from the leader's best lap and Split from the previous
                        // non-null result's best lap; non-starters show "-". Example: leader 60.0
                        // s, previous 60.5 s and this entry 61.2 s give a gap of 1.2 and a split
                        // of 0.7 at the given precision.
                        item.Gap = item.Starter ? (item.BestLapTime - leader.BestLapTime).ToString(precision) : "-";
                        item.Split = item.Starter ? (item.BestLapTime - prev.BestLapTime).ToString(precision) : "-";
                    }
                    prev = item;
                }
            }
        }

        public override IList<CompetitorInfo> SortFormationOrder(List<CompetitorInfo> entrantDetails)
        {
            // Practice uses the running order as the formation order.
            return SortRunningOrder(entrantDetails);
        }

        public override IList<CompetitorInfo> SortRunningOrder(List<CompetitorInfo> entrantDetails)
        {
            // Seen entrants come first, then those shown on screen, then the status grouping, then
            // best lap; entrants with no best lap are ranked by laps and last crossing, or by grid
            // if neither has crossed.
            entrantDetails.Sort((ci1, ci2) =>
              {
                  if (ci1.Seen != ci2.Seen)
                  {
                      return ci2.Seen.CompareTo(ci1.Seen);
                  }
                  else if (ci1.ShowOnScreen != ci2.ShowOnScreen)
                  {
                      return ci2.ShowOnScreen.CompareTo(ci1.ShowOnScreen);
                  }
                  else if (ci1.Status != ci2.Status)
                  {
                      // Regular and AfterFinish count as one group, which sorts after any other
                      // status; two statuses in the same group compare equal here.
                      if (ci1.Status == LapStatus.Regular || ci1.Status == LapStatus.AfterFinish)
                      {
                          return (ci2.Status != LapStatus.AfterFinish && ci2.Status != LapStatus.Regular) ? 1 : 0;
                      }
                      else if (ci2.Status == LapStatus.AfterFinish || ci2.Status == LapStatus.Regular)
                      {
                          return (ci1.Status != LapStatus.AfterFinish && ci1.Status != LapStatus.Regular) ? -1 : 0;
                      }
                  }
                  else if (ci1.BestLaptime == TimeStamp.Zero && ci2.BestLaptime == TimeStamp.Zero)
                  {
                      if (ci1.LastLapTimestamp == TimeStamp.Zero && ci2.LastLapTimestamp == TimeStamp.Zero)
                      {
                          return ci1.GridPosition.CompareTo(ci2.GridPosition);
                      }
                      else
                      {
                          // More adjusted laps rank first; on equal laps the earlier last crossing
                          // ranks first.
                          int compReturn = ci2.AdjustedLaps.CompareTo(ci1.AdjustedLaps);
                          if (compReturn == 0)
                          {
                              compReturn = ci1.LastLapTimestamp.CompareTo(ci2.LastLapTimestamp);
                          }
                          return compReturn;
                      }
                  }
                  else
                  {
                      // Equal best laps are split by which was set first; an entrant with no best
                      // lap sorts after one with a time.
                      if (ci1.BestLaptime == ci2.BestLaptime)
                      {
                          return ci1.BestLapTimestamp.CompareTo(ci2.BestLapTimestamp);
                      }
                      else if (ci1.BestLaptime == TimeStamp.Zero)
                      {
                          return 1;
                      }
                      else if (ci2.BestLaptime == TimeStamp.Zero)
                      {
                          return -1;
                      }
                      else
                      {
                          return ci1.BestLaptime.CompareTo(ci2.BestLaptime);
                      }
                  }

                  // Reached when statuses differ but fall in the same group, or are both outside
                  // it; such pairs compare equal.
                  return 0;
              });

            return entrantDetails;
        }

        public override string FormatGap(CompetitorInfo leader, CompetitorInfo entrantInfo, TimeStamp.Precision precision, bool isOverdue)
        {
            // Only seen entrants with a recorded best lap get a gap, their best lap minus the
            // leader's.
            if (entrantInfo.Seen && entrantInfo.BestLaptime != TimeStamp.Zero)
            {
                return (entrantInfo.BestLaptime - leader.BestLaptime).ToString();
            }
            else
            {
                return "-";
            }
        }

        public override string FormatFormationGap(CompetitorInfo leader, CompetitorInfo entrantInfo, TimeStamp.Precision precision)
        {
            return FormatGap(leader, entrantInfo, precision, false);
        }

        public override string FormatGap(ConfirmedResult leader, ConfirmedResult entrantInfo, TimeStamp.Precision precision)

        {
            // A gap needs a starter whose best lap is at least one second; the leader itself,
            // matched by reference or by RaceCompetitorId, shows "-".
            if (entrantInfo.Starter && entrantInfo.BestLapTime >= TimeStamp.FromSeconds(1))
            {
                if (!ReferenceEquals(leader, entrantInfo) && leader.RaceCompetitorId != entrantInfo.RaceCompetitorId)
                {
                    return (entrantInfo.BestLapTime - leader.BestLapTime).ToString();
                }
            }

            return "-";
        }
    }
}
