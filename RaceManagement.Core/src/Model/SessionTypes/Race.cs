/*
 * Orders and formats race standings by laps completed and race time. SortResult sorts confirmed
 * results with ConfirmedResultComparer, numbers positions and fills Gap and Split against the
 * leader and the previous result. It also asks the promoter's classification option whether each
 * result is a finisher, and because the comparer ranks finishers ahead, it sorts and renumbers
 * again whenever any result is not a finisher. SortRunningOrder ranks live entrants by seen state,
 * screen visibility, laps and timing, while SortFormationOrder orders them by crossing time and
 * rotates the list at a large gap. The gap formatters return a time difference on the same lap or
 * a lap count otherwise.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.SessionTypes
{
    public class Race : SessionTypeBase
    {
        public override bool ExcludeFirstLapFromBestLaps => true;

        public override bool IsRace => true;

        /// <summary>
        /// The comparer holds no state, so a fresh instance per call ranks exactly as the one used
        /// in SortResult.
        /// </summary>
        public override int Compare(ConfirmedResult cr1, ConfirmedResult cr2)
        {
            return new ConfirmedResultComparer().Compare(cr1, cr2);
        }

        protected override RaceTimeBasedOn RaceTimeCalculation => RaceTimeBasedOn.RaceStartTime;

        public override void SortResult(IList<ConfirmedResult> result, TimeStamp.Precision precision)
        {
            // Sorted in place through the ArrayList wrapper; this first sort reads each result's
            // current Finisher value, which the loop below then recomputes.
            ArrayList.Adapter((IList)result).Sort((IComparer)new ConfirmedResultComparer());

            short position = 1;
            ConfirmedResult leader = null;
            ConfirmedResult prev = null;
            var sortFinisher = false;
            foreach (var item in result)
            {
                if (item != null)
                {
                    item.Position = position++;
                    if (leader == null)
                    {
                        item.Gap = string.Empty;
                        item.Split = string.Empty;
                        leader = item;
                        // IsFinisher returns a pair whose Item1 becomes Finisher and Item2 becomes
                        // FinisherCalc.
                        var leaderFinish = item.Session.Event.Promoter.ClassificationOption.IsFinisher(item.Starter, item.Laps, item.RaceTime, item.Laps, item.RaceTime);
                        item.Finisher = leaderFinish.Item1;
                        item.FinisherCalc = leaderFinish.Item2;
                    }
                    else
                    {
                        // Both values come from the ConfirmedResult overload of FormatGap below,
                        // against the leader and the previous non-null result.
                        item.Gap = FormatGap(leader, item, precision);
                        item.Split = FormatGap(prev, item, precision);
                        // Finisher status is judged against the leader's laps and race time by the
                        // promoter's classification option. The leader never passes through this
                        // branch; its Finisher flag is judged against its own laps and race time.
                        var finish = item.Session.Event.Promoter.ClassificationOption.IsFinisher(item.Starter, item.Laps, item.RaceTime, leader.Laps, leader.RaceTime);
                        item.Finisher = finish.Item1;
                        item.FinisherCalc = finish.Item2;
                    }
                    // Any non-finisher sets the flag; since the comparer puts finishers before
                    // non-finishers, the first ordering may no longer hold.
                    sortFinisher |= !item.Finisher;
                    prev = item;
                }
            }

            if (sortFinisher)
            {
                // The second sort uses the Finisher flags just set, and positions are renumbered
                // over non-null entries only.
                ArrayList.Adapter((IList)result).Sort((IComparer)new ConfirmedResultComparer());

                position = 1;
                foreach (var item in result.Where(r => r != null))
                {
                    item.Position = position++;
                }
            }
        }

        public override IList<CompetitorInfo> SortFormationOrder(List<CompetitorInfo> entrantDetails)
        {
            // Entrants where neither has crossed keep grid order; otherwise unseen ranks before
            // seen, then the earlier crossing, then grid position.
            var ordered = new DelegatedComparer<CompetitorInfo>((x, y) =>
            {
                if (x.LastLapTimestamp == TimeStamp.Zero && y.LastLapTimestamp == TimeStamp.Zero)
                {
                    return x.GridPosition.CompareTo(y.GridPosition);
                }
                else
                {
                    int retComp = x.Seen.CompareTo(y.Seen);
                    if (retComp == 0)
                    {
                        retComp = x.LastLapTimestamp.CompareTo(y.LastLapTimestamp);
                    }
                    if (retComp == 0)
                    {
                        retComp = x.GridPosition.CompareTo(y.GridPosition);
                    }
                    return retComp;
                }
            });

            // OrderBy is a stable sort, so entrants the comparer ties keep their input order.
            var sorted = entrantDetails.OrderBy(x => x, ordered).ToList();
            // due to the nature of how seen/flyingfirst works, we have to skip the first n in sorted who are actually in reverse order

            var first = sorted.Where(p => p.LastLapTimestamp > TimeStamp.Zero).ToList();
            var last = sorted.Where(p => p.LastLapTimestamp == TimeStamp.Zero).ToList();
            int firstStartIndex = 0;
            // Scans from the end for the seen entrant at the highest index that has completed a
            // lap and crossed more than 10000 (TimeStamp.Add units) after the entrant before it;
            // that entrant becomes the head of the order. Index 0 is never chosen, so with no such
            // gap the order is unchanged.
            for (int i = first.Count - 1; i > 0; i--)
            {
                if (first[i].Seen)
                {
                    if (first[i].LastLapTimestamp > first[i - 1].LastLapTimestamp.Add(10000L) && first[i].AdjustedLaps > 0)
                    {
                        firstStartIndex = i;
                        break;
                    }
                }
            }

            // Rotates the crossed entrants to start at the found index, then appends those with no
            // crossing. Example: crossed A, B, C, D with the gap before C gives C, D, A, B,
            // followed by the uncrossed entrants.
            return first.Skip(firstStartIndex).Take(first.Count - firstStartIndex).Concat(first.Take(firstStartIndex)).Concat(last).ToList();
        }

        public override IList<CompetitorInfo> SortRunningOrder(List<CompetitorInfo> entrantDetails)
        {
            // Nulls go last, then seen and on-screen entrants go first, then more adjusted laps
            // rank first; ties on laps are split by race time and last crossing, with grid
            // position used when an entrant has neither.
            entrantDetails.Sort((ci1, ci2) =>
            {
                if (ci1 == null && ci2 == null) { return 0; }
                else if (ci1 == null) { return 1; }
                else if (ci2 == null) { return -1; }
                else if (ReferenceEquals(ci1, ci2)) { return 0; }
                else if (ci1.Seen != ci2.Seen)
                {
                    return ci2.Seen.CompareTo(ci1.Seen);
                }
                else if (ci1.ShowOnScreen != ci2.ShowOnScreen)
                {
                    return ci2.ShowOnScreen.CompareTo(ci1.ShowOnScreen);
                }
                else
                {

                    if (ci1.AdjustedLaps == ci2.AdjustedLaps)
                    {
                        // Both entrants have zero race time and no crossing, so grid order
                        // decides.
                        if (ci1.RaceTime == ci2.RaceTime && ci1.LastLapTimestamp == ci2.LastLapTimestamp && ci1.RaceTime == TimeStamp.Zero && ci1.LastLapTimestamp == TimeStamp.Zero)
                        {
                            return ci1.GridPosition.CompareTo(ci2.GridPosition);
                        }
                        else if (ci1.RaceTime == ci2.RaceTime)
                        {
                            if (ci1.LastLapTimestamp == TimeStamp.Zero && ci2.LastLapTimestamp == TimeStamp.Zero)
                            {
                                return ci1.GridPosition.CompareTo(ci2.GridPosition);
                            }
                            else if (ci1.LastLapTimestamp == TimeStamp.Zero)
                            {
                                return 1;
                            }
                            else if (ci2.LastLapTimestamp == TimeStamp.Zero)
                            {
                                return -1;
                            }
                            else
                            {
                                // With equal race times, an entrant crossing more than 10
                                // (TimeStamp.Add with a double) after the other ranks behind
                                // outright; otherwise the earlier crossing ranks first, then the
                                // earlier raw timestamp when both exist and differ, then the
                                // shorter last lap.
                                if (ci2.LastLapTimestamp.Add(10d) < ci1.LastLapTimestamp)
                                {
                                    return 1;
                                }
                                else
                                {
                                    var timeCompare = ci1.LastLapTimestamp.CompareTo(ci2.LastLapTimestamp);
                                    if (timeCompare != 0)
                                    {
                                        return timeCompare;
                                    }
                                    else
                                    {
                                        if (ci1.RawTimeStamp != null && ci2.RawTimeStamp != null && !ci1.RawTimeStamp.Value.Equals(ci2.RawTimeStamp.Value))
                                        {
                                            return ci1.RawTimeStamp.Value.CompareTo(ci2.RawTimeStamp.Value);
                                        }

                                        return ci1.LastLaptime.CompareTo(ci2.LastLaptime);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Different race times: an entrant with no crossing goes behind;
                            // otherwise the lower race time ranks first.
                            if (ci1.LastLapTimestamp == TimeStamp.Zero)
                            {
                                return 1;
                            }
                            else if (ci2.LastLapTimestamp == TimeStamp.Zero)
                            {
                                return -1;
                            }
                            else
                            {
                                var timeCompare = ci1.RaceTime.CompareTo(ci2.RaceTime);
                                if (timeCompare != 0)
                                {
                                    return timeCompare;
                                }
                                else
                                {
                                    // We shouldn't hit here but this is the same logic as the no last lap in
                                    // the same lap
                                    return ci1.LastLaptime.CompareTo(ci2.LastLaptime);
                                }
                            }
                        }
                    }
                    else
                    {
                        return ci2.AdjustedLaps.CompareTo(ci1.AdjustedLaps);
                    }
                }
            });

            return entrantDetails;
        }

        public override string FormatGap(CompetitorInfo leader, CompetitorInfo entrantInfo, TimeStamp.Precision precision, bool isOverdue)
        {
            if (!entrantInfo.Seen || entrantInfo.AdjustedLaps == 0)
            {
                return "-";
            }

            // When the leader has started a new lap that the entrant has not, and the entrant is
            // not overdue, the leader is measured from its previous crossing: one lap fewer, and
            // its timestamp moved back by its last lap time. Example: leader on lap 10 and
            // current, entrant on lap 9 and not current, gives leaderLap 9 and so a time gap
            // instead of "1 Lap".
            var leaderLap = leader.IsOnCurrentLap && !entrantInfo.IsOnCurrentLap && !isOverdue ? leader.AdjustedLaps - 1 : leader.AdjustedLaps;
            var leaderLastLapTimestamp = leader.IsOnCurrentLap && !entrantInfo.IsOnCurrentLap && !isOverdue ? leader.LastLapTimestamp - leader.LastLaptime :  leader.LastLapTimestamp;
            if (entrantInfo.AdjustedLaps == leaderLap)
            {
                var gapDiff = entrantInfo.LastLapTimestamp - leaderLastLapTimestamp;
                // A negative difference is shown as zero.
                return (gapDiff < TimeStamp.Zero ? TimeStamp.Zero : gapDiff).ToString(precision);
            }
            else
            {
                var laps = leaderLap - entrantInfo.AdjustedLaps;
                return string.Format(laps == 1 ? "{0} Lap" : "{0} Laps", laps);
            }
        }

        public override string FormatFormationGap(CompetitorInfo leader, CompetitorInfo entrantInfo, TimeStamp.Precision precision)
        {
            // The formation gap is the difference between the two last crossing timestamps; unseen
            // entrants and entrants whose crossing is earlier than the leader's show "-".
            return !entrantInfo.Seen ? "-" : entrantInfo.LastLapTimestamp - leader.LastLapTimestamp < TimeStamp.Zero ? "-" : (entrantInfo.LastLapTimestamp - leader.LastLapTimestamp).ToString(precision);
        }

        public override string FormatGap(ConfirmedResult leader, ConfirmedResult entrantInfo, TimeStamp.Precision precision)
        {
            // Non-starters and the leader itself, matched by reference or by RaceCompetitorId,
            // show "-".
            if (!entrantInfo.Starter || ReferenceEquals(leader, entrantInfo) || leader.RaceCompetitorId == entrantInfo.RaceCompetitorId)
            {
                return "-";
            }
            else if (entrantInfo.Laps == leader.Laps)
            {
                // On the same lap the gap is the race time difference, with "-" when it would be
                // negative.
                return entrantInfo.RaceTime - leader.RaceTime < TimeStamp.Zero ? "-" : (entrantInfo.RaceTime - leader.RaceTime).ToString(precision);
            }
            else
            {
                // Lap deficit to the leader, e.g. leader 20 laps and entrant 18 gives "2 Laps".
                var laps = leader.Laps - entrantInfo.Laps;
                return string.Format(laps == 1 ? "{0} Lap" : "{0} Laps", laps);
            }
        }

        /// <summary>
        /// Ranks confirmed results with nulls first, non-excluded before excluded, and starters
        /// before non-starters, with non-starters ordered among themselves by grid. After that,
        /// finishers come before non-finishers, then more laps rank first, then lower race time;
        /// results with zero laps fall back to grid position.
        /// </summary>
        private class ConfirmedResultComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                var cx = (ConfirmedResult)x;
                var cy = (ConfirmedResult)y;
                if (cx == null && cy == null)
                {
                    return 0;
                }
                else if (cx == null)
                {
                    return -1;
                }
                else if (cy == null)
                {
                    return 1;
                }
                else if (cx.IsExcluded != cy.IsExcluded)
                {
                    return cx.IsExcluded.CompareTo(cy.IsExcluded);
                }
                else if (!cx.Starter && !cy.Starter)
                {
                    return cx.GridPosition.CompareTo(cy.GridPosition);
                }
                else if (cx.Starter != cy.Starter)
                {
                    return cy.Starter.CompareTo(cx.Starter);
                }
                else if (cx.Finisher != cy.Finisher)
                {
                    return cy.Finisher.CompareTo(cx.Finisher);
                }
                else if (cx.Laps != cy.Laps)
                {
                    return cy.Laps.CompareTo(cx.Laps);
                }
                else if (cx.Laps != 0 || cy.Laps != 0)
                {
                    return cx.RaceTime.CompareTo(cy.RaceTime);
                }
                else
                {
                    return cx.GridPosition.CompareTo(cy.GridPosition);
                }
            }
        }
    }
}
