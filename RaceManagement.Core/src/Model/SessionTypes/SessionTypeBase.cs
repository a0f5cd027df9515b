/*
 * Builds the live, position-sorted list of competitors for a session from its recorded laps, then
 * marks best sectors, new track-record laps, gaps, lap numbers, position changes and whether each
 * row is shown on screen. Subclasses supply the comparison, the formation and running-order sorts
 * and the gap text, while this base decides which competitors enter the list and fills in the
 * derived fields. CalculateCurrentResult calls CalculateCurrentResultV1, which sorts through
 * SortResults, finds a leader, re-sorts a one-lap-earlier copy to get position changes, and walks
 * the sorted list once to set per-row fields. RaceTimeCalculation decides whether timing starts at
 * the race start or at a competitor's first passing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.SessionTypes
{
    public abstract class SessionTypeBase : IEntity
    {
        /// <summary>
        /// Reference point for timing: the session's race start timestamp, or the competitor's own
        /// first passing, which leaves the first lap time at zero and makes the start timestamp the
        /// latest passing.
        /// </summary>
        protected enum RaceTimeBasedOn
        {
            RaceStartTime,
            FirstPassingTime
        }

        /// <summary>
        /// Ids of the stored session types: practice, heats (racing) and finals.
        /// </summary>
        public const int PRACTICE = 1;
        public const int RACING = 4;
        public const int FINAL = 7;

        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual short Order { get; set; }
        public virtual string Code { get; set; }
        /// <summary>
        /// Chooses the leader: the first sorted entry in races, FindLeader otherwise; it also
        /// limits which rows keep their last lap in the one-lap-earlier copy.
        /// </summary>
        public abstract bool IsRace { get; }
        public abstract bool ExcludeFirstLapFromBestLaps { get; }

        /// <summary>
        /// Read by CalculateFirstLaptime and CalculateStartTimestamp to pick the timing reference.
        /// </summary>
        protected abstract RaceTimeBasedOn RaceTimeCalculation { get; }

        public abstract int Compare(ConfirmedResult cr1, ConfirmedResult cr2);
        public abstract void SortResult(IList<ConfirmedResult> result, TimeStamp.Precision precision);
        public abstract IList<CompetitorInfo> SortFormationOrder(List<CompetitorInfo> entrantDetails);
        public abstract IList<CompetitorInfo> SortRunningOrder(List<CompetitorInfo> entrantDetails);
        public abstract string FormatGap(CompetitorInfo leader, CompetitorInfo entrantInfo, TimeStamp.Precision precision, bool isOverdue);
        public abstract string FormatFormationGap(CompetitorInfo leader, CompetitorInfo entrantInfo, TimeStamp.Precision precision);
        public abstract string FormatGap(ConfirmedResult leader, ConfirmedResult entrantInfo, TimeStamp.Precision precision);

        /// <summary>
        /// If the leader's last passing is earlier than the competitor's, the two last laps are
        /// compared; otherwise the leader has already crossed again, so its previous lap is used.
        /// Example: competitor last lap 61.0, leader previous lap 60.5 and crossed later, giving
        /// 0.5.
        /// </summary>
        public virtual TimeStamp CalculateGapDelta(CompetitorInfo leader, CompetitorInfo entrantInfo)
        {
            var leaderTimeStamp = leader.LastLapTimestamp < entrantInfo.LastLapTimestamp ? leader.LastLaptime : leader.PrevLaptime;
            return entrantInfo.LastLaptime - leaderTimeStamp;
        }

        /// <summary>
        /// Returns elapsed time since the race start only when timing is based on the race start
        /// and the start timestamp is present and positive; e.g. passing 125.3 with start 100.0
        /// gives 25.3. In every other case it returns zero.
        /// </summary>
        public virtual TimeStamp CalculateFirstLaptime(TimeStamp timestamp, TimeStamp? raceStartTimestamp)
        {
            if (RaceTimeCalculation == RaceTimeBasedOn.RaceStartTime && raceStartTimestamp != null && raceStartTimestamp.Value > TimeStamp.Zero)
            {
                return timestamp - raceStartTimestamp.Value;
            }
            return TimeStamp.Zero;
        }

        public virtual IList<CompetitorInfo> CalculateCurrentResult(Session session, bool excludeAdjustments, TimeStamp? start, TimeStamp? finish, IDictionary<string, TimeStamp> recordsByClass, TimeSpan arriveAndDriveDelay, bool isLive)
        {
            var result = CalculateCurrentResultV1(session, excludeAdjustments, start, finish, recordsByClass, arriveAndDriveDelay, isLive);
            //if there are non-kart competitors, unseen kart competitors are removed from the list
            var hasNonKart = result.Any(x => !x.IsKartCompetitor);
            // When at least one non-kart competitor exists, kart competitors stay only if they
            // have been seen; if every row is a kart competitor, all rows are kept.
            return result.Where(x => !hasNonKart || !x.IsKartCompetitor || x.Seen).ToList();
        }
        /// <summary>
        /// Lap status that GetResult counts: red-flag laps before a recorded start, regular laps
        /// before the session starts, and valid laps otherwise.
        /// </summary>
        private static LapStatus GetStatusToMatch(Session session)
        {
            if (session.RaceStartTime == null && session.Status == RaceStatus.RedFlag)
            {
                return LapStatus.RedFlag;
            }
            if (session.Status == RaceStatus.NotStarted)
            {
                return LapStatus.Regular;
            }
            return LapStatus.Valid;
        }
        private IList<CompetitorInfo> CalculateCurrentResultV1(Session session, bool excludeAdjustments, TimeStamp? fromTime, TimeStamp? toTime, IDictionary<string, TimeStamp> records, TimeSpan arriveAndDriveDelay, bool isLive)
        {

            var isArriveAndDrive = session.Event.IsArriveAndDriveEvent;
            var statusToMatch = GetStatusToMatch(session);

            // Keeps laps from unregistered transponders with a positive number and from registered
            // competitors that are not removed.
            var competitorLaps = session.GetCompetitorLaps().Where(c => (c.RaceCompetitor == null && c.Transponder > 0) || c.RaceCompetitor != null && c.RaceCompetitor.Removed == false).ToList();
            // Grid position of the last entry in RaceCompetitors order; unregistered transponders
            // are numbered after it, as +1, +2 and so on in their order.
            short maxGridPos = session.RaceCompetitors.Select(x => x.GridPosition).LastOrDefault();
            // Unregistered transponders stay only with a passing after zero, and registered ones
            // only if seen. ToDictionary needs each RaceCompetitorId to be unique, or it throws.
            var competitorLapResult =
                    competitorLaps.Where(x => x.RaceCompetitor != null).Select(c => c.GetResult(statusToMatch, excludeAdjustments, fromTime, toTime, c.RaceCompetitor.GridPosition)).Concat(
                competitorLaps.Where(x => x.RaceCompetitor == null).Select((c, gp) => c.GetResult(statusToMatch, excludeAdjustments, fromTime, toTime, (short)(maxGridPos + gp + 1)))).Where(c => (c.UnmappedTx && c.LastLapTimestamp > TimeStamp.Zero) || (c.UnmappedTx == false && c.Seen)).ToDictionary(x => x.RaceCompetitorId);

            //next we append all active competitors to make sure they're listed even if they are yet to run
            foreach (RaceCompetitor rc in session.ActiveRaceCompetitors)
            {
                // Active competitors without laps get an empty row so they still appear before
                // they run.
                if (!competitorLapResult.ContainsKey(rc.Id)) competitorLapResult[rc.Id] = new CompetitorInfo(rc, excludeAdjustments);
            }
            
            var maxTimeStamp = competitorLapResult.Values.Select(x => x.LastLapTimestamp).OrderByDescending(x => x).FirstOrDefault();
            // The current time on the timing clock is projected from wall-clock time since the
            // start; without a start it falls back to the latest passing seen.
            var timestamp = GetCurrentTimestamp(session.RaceStartTime, session.RaceStartTimestamp) ?? maxTimeStamp;

            // When the session hides unknown transponders, unmatched transponders, unassigned
            // karts and kart competitors are all dropped after sorting.
            var result = SortResults(session.RaceStartTime, session.RaceStartTimestamp, competitorLapResult.Values.ToList(), isArriveAndDrive, arriveAndDriveDelay).Where(cr => !session.HideUnknownTxpOnResult || (!cr.IsUnmatchedTx && (!cr.KartUnassigned && !cr.IsKartCompetitor))).ToList();
            //we now have a list sorted by position and containing all competitors with reasonable fields to show

            var bestSectorDict = new Dictionary<int, CompetitorInfo>();
            // Per sector, the lowest best time wins and a tie goes to the lower lap number; a time
            // without a lap number is ignored.
            foreach (var competitor in result)
            {
                if (competitor == null) continue;
                CompetitorInfo i;
                if (competitor.BestSector1Time != null)
                {
                    if (competitor.BestSector1Lap != null && (!bestSectorDict.TryGetValue(1, out i) || i.BestSector1Time.Value > competitor.BestSector1Time.Value || (i.BestSector1Time.Value == competitor.BestSector1Time.Value && (i.BestSector1Lap.Value > competitor.BestSector1Lap.Value))))
                    {
                        bestSectorDict[1] = competitor;
                    }
                }
                if (competitor.BestSector2Time != null)
                {
                    if (competitor.BestSector2Lap != null && (!bestSectorDict.TryGetValue(2, out i) || i.BestSector2Time.Value > competitor.BestSector2Time.Value || (i.BestSector2Time.Value == competitor.BestSector2Time.Value && (i.BestSector2Lap.Value > competitor.BestSector2Lap.Value))))
                    {
                        bestSectorDict[2] = competitor;
                    }
                }
                if (competitor.BestSector3Time != null)
                {
                    if (competitor.BestSector3Lap != null && (!bestSectorDict.TryGetValue(3, out i) || i.BestSector3Time.Value > competitor.BestSector3Time.Value || (i.BestSector3Time.Value == competitor.BestSector3Time.Value && (i.BestSector3Lap.Value > competitor.BestSector3Lap.Value))))
                    {
                        bestSectorDict[3] = competitor;
                    }
                }
            }
            // Flags are set only after the scan, so each sector has at most one marked holder.
            foreach (var bestSector in bestSectorDict)
            {
                if (bestSector.Key == 1) bestSector.Value.IsBestSector1 = true;
                if (bestSector.Key == 2) bestSector.Value.IsBestSector2 = true;
                if (bestSector.Key == 3) bestSector.Value.IsBestSector3 = true;
            }
            if (result.Count > 0)
            {
                var leader = IsRace ? result[0] : FindLeader(result);
                var latest = result.Max(r => r.LastLapTimestamp);
                // Builds the standing as it was one lap earlier by removing each row's last lap.
                // In races, a row behind the leader whose last passing plus its last lap time is
                // still before the latest passing stays unchanged; e.g. 200.0 + 60.0 < 265.0.
                var adjustedResult = result.Select(r =>
                {
                    if (IsRace && r.LastLapTimestamp < leader.LastLapTimestamp)
                    {
                        if (r.LastLapTimestamp.Add(r.LastLaptime) < latest)
                        {
                            return r;
                        }
                    }

                    var splits = (short)(r.NumberOfLaps - 1);
                    var raceTime = r.RaceTime - r.LastLaptime;
                    var lastLapTimestamp = r.LastLapTimestamp - r.LastLaptime;
                    // If the current lap was the best lap, the second best takes its place, or
                    // zero when there is none.
                    var bestLaptime = r.IsCurrentLapPBestLap ? r.SecondBestLaptime ?? TimeStamp.Zero : r.BestLaptime;
                    var res = r.Clone();
                    res.RaceTime = raceTime;
                    res.NumberOfLaps = splits;
                    res.BestLaptime = bestLaptime;
                    res.LastLapTimestamp = lastLapTimestamp;
                    res.LatestTimestamp = r.LatestTimestamp;
                    res.AverageLaptime = r.AverageLaptime;
                    return res;
                }).ToList();
                // Sorting the one-lap-earlier copy gives each competitor's previous 1-based
                // position.
                var previousPositions = SortResults(session.RaceStartTime, session.RaceStartTimestamp, adjustedResult, isArriveAndDrive, arriveAndDriveDelay).Select((cr, p) => new { rcid = cr.RaceCompetitorId, p = p + 1 }).ToDictionary(x => x.rcid, x => x.p);

                // Candidates are seen, eligible competitors with counted laps and a positive best
                // lap, grouped by race class and subclass. Each must beat the stored record for
                // its key or have none. Per key the fastest best lap wins, and the earlier
                // best-lap timestamp breaks a tie.
                var recordHolders = result.Where(r => r.Competitor != null && r.Competitor.EventCompetitor != null && r.Seen && r.IsEligableForBestLap && r.AdjustedLaps > 0 && r.BestLapTimestamp > TimeStamp.Zero && r.BestLaptime > TimeStamp.Zero)
                    .Select(cr => new { Key = TrackRecord.BuildKey(cr.Competitor.EventCompetitor.RaceClass, cr.CompetitorSubClass), cr })
                    .Where(x => !records.ContainsKey(x.Key) || x.cr.BestLaptime < records[x.Key])
                    .ToLookup(x => x.Key, x => x.cr).ToDictionary(x => x.Key, x => x.OrderBy(r => r.BestLaptime).ThenBy(r => r.BestLapTimestamp).FirstOrDefault()).Values.Where(r => r != null);
                foreach (var recordHolder in recordHolders)
                {
                    recordHolder.IsBestLapNewRecord = true;
                    // The current lap is a record too when it is the best lap and its number
                    // equals the counted laps.
                    if (recordHolder.LastLaptime == recordHolder.BestLaptime && recordHolder.BestLapNumber == recordHolder.AdjustedLaps)
                    {
                        recordHolder.IsCurrentLapNewRecord = true;
                    }
                }
                // Confirmed results keyed by competitor id; null entries and id 0 are dropped, and
                // for a duplicate id the first entry is kept.
                var confirmedResults = (session.ConfirmedResults ?? new List<ConfirmedResult>()).Where(x => x != null && x.RaceCompetitorId != 0).ToLookup(x => x.RaceCompetitorId).ToDictionary(x => x.Key, x => x.FirstOrDefault());

                // nextToLeader becomes the first shown row and topOnScreenCi the latest shown row
                // above the current one, so Behind is measured to the first shown row and Gap to
                // the shown row directly ahead. Both stay empty for the first shown row.
                CompetitorInfo nextToLeader = null, topOnScreenCi = null;

                // The largest race time is the reference that overdue thresholds are compared
                // against.
                var latestTS = result.Max(r => r.RaceTime);
                //now update the calculated fields
                foreach ((CompetitorInfo cr, int i) in result.Select((cr, i) => (cr, i)))
                {
                    cr.Position = i + 1;
                    cr.IsOnCurrentLap = leader != null && cr.Seen && cr.LastLapTimestamp >= leader.LastLapTimestamp;
                    cr.OverdueThreshold = CalculateOverdueThreshold(leader, cr, session.FirstTimedLapNumber);
                    var isOverdue = cr.OverdueThreshold > TimeStamp.Zero && cr.OverdueThreshold < latestTS;
                    // Without a race start timestamp the gap is formatted as a formation gap.
                    cr.Behind = nextToLeader == null ? string.Empty : session.RaceStartTimestamp.HasValue ? FormatGap(nextToLeader, cr, session.MaxPrecision, isOverdue) : FormatFormationGap(nextToLeader, cr, session.MaxPrecision);
                    cr.Gap = topOnScreenCi == null ? string.Empty : session.RaceStartTimestamp.HasValue ? FormatGap(topOnScreenCi, cr, session.MaxPrecision, isOverdue) : FormatFormationGap(topOnScreenCi, cr, session.MaxPrecision);
                    // A row that crossed at or after the leader's last passing is on the leader's
                    // lap count; otherwise it is one lap less.
                    cr.RaceLapNumber = leader != null ? (short)(cr.LastLapTimestamp >= leader.LastLapTimestamp ? leader.AdjustedLaps : leader.AdjustedLaps - 1) : cr.AdjustedLaps;
                    cr.GapDelta = topOnScreenCi != null && !isOverdue && session.RaceStartTimestamp.HasValue ? CalculateGapDelta(topOnScreenCi, cr) : TimeStamp.Zero;
                    // Completed runs stay visible for 120 seconds when the event sets no period.
                    var hide = session.Event.HideCompetitorsAfter ?? TimeSpan.FromSeconds(120);

                    var lastLapTimestamp = cr.LastLapTimestamp;
                    if (cr.Competitor != null && cr.Competitor.BookedDuration != null && cr.RunComplete == false)
                    {
                        if (cr.Competitor.BookedDuration.Units == SessionDuration.Unit.Time || cr.Competitor.BookedDuration.Units == SessionDuration.Unit.Laps)
                        {
                            if (lastLapTimestamp < cr.RunStartTimestamp.Add(cr.Competitor.BookedDuration.ToTimeStamp()))
                            {
                                lastLapTimestamp = cr.RunStartTimestamp.Add(cr.Competitor.BookedDuration.ToTimeStamp());
                            }
                        }
                    }
                    // Outside live mode every row is shown. In live mode, arrive-and-drive rows
                    // must be seen, and a completed run stays shown until the hide period after
                    // its last passing passes; e.g. passing 500.0 with 120 s is shown at 615.0 and
                    // hidden at 625.0. This replaces the value SortResults set.
                    cr.ShowOnScreen = !isLive || ((!isArriveAndDrive || cr.Seen) && (!cr.RunComplete || lastLapTimestamp.Add(hide.TotalSeconds) >= timestamp));
                    if (previousPositions.TryGetValue(cr.RaceCompetitorId, out int p))
                    {
                        // A positive change means places gained, e.g. previous 5 and now 3 gives
                        // +2; a row with no counted laps gets 0.
                        cr.PositionChange = cr.AdjustedLaps == 0 ? 0 : p - cr.Position;
                    }
                    if (confirmedResults.TryGetValue(cr.RaceCompetitorId, out ConfirmedResult record))
                    {
                        cr.BestLapStatus = record.BestLapStatus;
                    }
                    // Only shown rows become references for later gaps.
                    if (cr.ShowOnScreen)
                    {
                        if (nextToLeader == null)
                        {
                            nextToLeader = cr;
                        }
                        topOnScreenCi = cr;
                    }

                }
            }

            return result.ToList();
        }

        /// <summary>
        /// Returns zero, meaning no deadline, when there is no leader, the leader has not passed
        /// the first timed lap, or the competitor is unseen.
        /// </summary>
        private static TimeStamp CalculateOverdueThreshold(CompetitorInfo leader, CompetitorInfo ci, int firstTimedLapNumber)
        {
            if (leader == null || leader.AdjustedLaps <= firstTimedLapNumber || ci.Seen == false)
            {
                //no threshold to meet
                return TimeStamp.Zero;
            }
            if (ci.AdjustedLaps <= firstTimedLapNumber)
            {
                //if the competitor is about to complete the first timed lap, it is overdue if it reaches the timed lap 50% after the leader finishes the timed lap
                return (ci.StartTimeOffset ?? TimeStamp.Zero) + leader.LastLaptime * 1.5;
            }
            // Example: offset 0, race time 300.0 and estimated lap 50.0 give 365.0.
            return (ci.StartTimeOffset ?? TimeStamp.Zero) + ci.RaceTime + ci.EstimatedLaptime * 1.3;
        }

        /// <summary>
        /// Adds local wall-clock seconds elapsed since the race start to the start timestamp; e.g.
        /// 1000.0 started 30 s ago gives 1030.0. Returns null unless both values are present.
        /// </summary>
        private TimeStamp? GetCurrentTimestamp(DateTime? raceStartTime, TimeStamp? raceStartTimestamp)
        {
            if (raceStartTime != null && raceStartTimestamp != null)
            {
                return raceStartTimestamp.Value.Add((DateTime.Now - raceStartTime.Value).TotalSeconds);
            }
            return null;
        }

        /// <summary>
        /// Sets a provisional ShowOnScreen using arriveAndDriveDelay as the grace period. It then
        /// uses formation order when there is no start timestamp and running order otherwise.
        /// </summary>
        private IEnumerable<CompetitorInfo> SortResults(DateTime? raceStartTime, TimeStamp? raceStartTimestamp, List<CompetitorInfo> resultToSort, bool isArriveAndDrive, TimeSpan arriveAndDriveDelay)
        {
            var latestSfTimestamp = resultToSort.Select(x => x.LastLapTimestamp).OrderByDescending(x => x).FirstOrDefault();
            var timestamp = GetCurrentTimestamp(raceStartTime, raceStartTimestamp) ?? latestSfTimestamp;

            foreach (var info in resultToSort)
            {
                var lastLapTimestamp = info.LastLapTimestamp;
                if (info.Competitor != null && info.Competitor.BookedDuration != null && info.RunComplete == false)
                {
                    if (info.Competitor.BookedDuration.Units == SessionDuration.Unit.Time || info.Competitor.BookedDuration.Units == SessionDuration.Unit.Laps)
                    {
                        if (lastLapTimestamp < info.RunStartTimestamp.Add(info.Competitor.BookedDuration.ToTimeStamp()))
                        {
                            lastLapTimestamp = info.RunStartTimestamp.Add(info.Competitor.BookedDuration.ToTimeStamp());
                        }
                    }
                }
                info.ShowOnScreen = (!isArriveAndDrive || info.Seen) && (!info.RunComplete || lastLapTimestamp.Add(arriveAndDriveDelay.TotalSeconds) >= timestamp);
            }

            if (raceStartTimestamp == null)
            {
                return SortFormationOrder(resultToSort);
            }
            return SortRunningOrder(resultToSort);
        }

        /// <summary>
        /// Prefers seen rows with running statuses and otherwise seen rows on regular laps. With no
        /// counted laps, the earliest passing leads, and an empty set gives null.
        /// </summary>
        private static CompetitorInfo FindLeader(IReadOnlyCollection<CompetitorInfo> result)
        {
            var qual = result.Where(x => x.Seen && x.Status == LapStatus.Regular).ToList();
            var run = result.Where(x => x.Seen && (x.Status == LapStatus.Valid || x.Status == LapStatus.AfterFinish || x.Status == LapStatus.RedFlag || x.Status == LapStatus.Checkered)).ToList();
            List<CompetitorInfo> best;
            if (run.Any())
            {
                best = run;
            }
            else
            {
                best = qual;
            }
            if (best.All(x => x.AdjustedLaps == 0))
            {
                return best.OrderBy(x => x.LastLapTimestamp).FirstOrDefault();
            }
            var latest = best.Where(x => x.NumberOfLaps > 0).OrderByDescending(x => x.LastLapTimestamp).First();
            // Among rows that passed within the latest passer's last lap window, the most counted
            // laps wins and the earlier passing breaks a tie; the latest passer is the fallback.
            return best.Where(x => x.LastLapTimestamp >= (latest.LastLapTimestamp - latest.LastLaptime)).OrderByDescending(x => x.AdjustedLaps).ThenBy(x => x.LastLapTimestamp).FirstOrDefault() ?? latest;
        }

        /// <summary>
        /// Based on the race start, the start timestamp is used if positive and zero otherwise;
        /// based on first passing, the latest start/finish passing is returned.
        /// </summary>
        public virtual TimeStamp CalculateStartTimestamp(TimeStamp latestSfTimestamp, TimeStamp? raceStartTimestamp)
        {
            if (RaceTimeCalculation == RaceTimeBasedOn.RaceStartTime)
            {
                if (raceStartTimestamp != null && raceStartTimestamp > TimeStamp.Zero)
                {
                    return raceStartTimestamp.Value;
                }
                return TimeStamp.Zero;
            }
            return latestSfTimestamp;
        }
    }
}
