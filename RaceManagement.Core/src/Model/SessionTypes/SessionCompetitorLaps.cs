/*
 * Keeps a session's passings and photocell inputs, and works out every competitor's laps from
 * them. Initialize must run first to set the session and the lists. The changing methods then
 * alter passings in place (status, competitor or timestamp) or add or remove them, and call
 * Rebuild. Rebuild throws away all CompetitorLaps and regroups the usable passings, by competitor
 * or, when unassigned, by transponder. BuildLaps then numbers each group's laps from the session's
 * race start and chequered flag. Nothing is updated incrementally. Queries read the list from the
 * last rebuild, and most changes return it grouped by lap number through GetSessionLaps(true).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Extensions;

namespace RaceManagement.Core.Model.SessionTypes
{
    /// <summary>
    /// Turns a session's passings into laps, competitor by competitor, and keeps them in step as
    /// passings are added, changed or reassigned. Every change works the laps out again from the
    /// passings, and returns the passings it changed with the session's laps as they now stand.
    /// </summary>
    public class SessionCompetitorLaps
    {
        /// <summary>
        /// Passings with these statuses take no part in laps, so no lap starts or ends on them.
        /// Other non-valid statuses still form laps, and their status passes onto the lap.
        /// </summary>
        private static readonly PassingStatus[] IgnoredStatuses =
        {
            PassingStatus.Ignored,
            PassingStatus.IgnoreCompetitor,
            PassingStatus.IgnorePermanently,
            PassingStatus.NoRecordIgnored,
            PassingStatus.NoRecordRace
        };

        private Session _session;
        /// <summary>
        /// Initialize stores the given collection itself, so passings added or removed here change
        /// the caller's collection too.
        /// </summary>
        private PassingCollection _passings = new PassingCollection();
        private List<AuxInput> _auxInputs = new List<AuxInput>();
        /// <summary>
        /// Each Rebuild replaces this list as a whole. A list obtained earlier from
        /// GetCompetitorLaps keeps the old objects.
        /// </summary>
        private List<CompetitorLaps> _competitorLaps = new List<CompetitorLaps>();

        /// <summary>
        /// Until this runs, _session is null and BuildLaps numbers laps with no race start or
        /// chequered flag.
        /// </summary>
        public void Initialize(Session session, PassingCollection passings, IEnumerable<AuxInput> auxInputs)
        {
            _session = session;
            _passings = passings ?? new PassingCollection();
            _auxInputs = (auxInputs ?? Enumerable.Empty<AuxInput>()).ToList();
            Rebuild();
        }

        /// <summary>
        /// Counts lap-number groups including incomplete laps, so formation laps and lap 0 add to
        /// the count.
        /// </summary>
        public int MaxLapSequence => GetSessionLaps(true).Count;

        public IEnumerable<CompetitorLaps> GetCompetitorLaps()
        {
            return _competitorLaps;
        }

        public IReadOnlyCollection<CompetitorLap> GetAllLaps()
        {
            return _competitorLaps.SelectMany(c => c.Laps).ToList();
        }

        public IReadOnlyCollection<CompetitorLap> GetLapsForCompetitor(RaceCompetitor raceCompetitor)
        {
            return FindCompetitorLaps(raceCompetitor)?.Laps ?? new List<CompetitorLap>();
        }

        public IReadOnlyCollection<CompetitorLap> GetLapsForTransponder(int transponderId)
        {
            // A group matches on the transponder it was built from or on its competitor's
            // transponder number, so laps from several groups can be returned.
            return _competitorLaps.Where(c => c.Transponder == transponderId || c.RaceCompetitor?.TransponderNumber == transponderId)
                .SelectMany(c => c.Laps)
                .ToList();
        }

        /// <summary>
        /// The laps of a transponder no competitor is assigned to; kart transponders are left out
        /// unless asked for.
        /// </summary>
        public CompetitorLaps GetUnmatchedLapsForTransponder(int transponderId, bool includeKartPassings)
        {
            // Without includeKartPassings only groups with no competitor match. With it, groups of
            // kart competitors match as well.
            return _competitorLaps.FirstOrDefault(c =>
                (c.RaceCompetitor == null || includeKartPassings && c.RaceCompetitor.IsKartCompetitor)
                && c.Transponder == transponderId);
        }

        public bool HasRaceLap()
        {
            // Checkered and AfterFinish laps do not make this true; only a complete, positively
            // numbered Valid lap does.
            return _competitorLaps.Any(c => c.Laps.Any(l => l.IsComplete && l.LapNumber > 0 && l.Status == LapStatus.Valid));
        }

        /// <summary>
        /// The session's laps: each competitor's laps of one number together, in the order they
        /// were run.
        /// </summary>
        public IReadOnlyCollection<Lap> GetSessionLaps(bool includeIncompleteLaps)
        {
            // Laps of the same number from all competitors form one group. Groups are ordered by
            // their earliest end crossing, and that position becomes the Lap's index.
            var groups = _competitorLaps
                .SelectMany(c => c.Laps)
                .Where(l => includeIncompleteLaps || l.IsComplete)
                .GroupBy(l => l.LapNumber)
                .OrderBy(g => g.Min(l => l.LatestSfRawTimestamp))
                .ToList();

            return groups.Select((g, ix) =>
                {
                    // A group is Valid when any lap in it is Valid, otherwise it takes the status
                    // of its first lap in group order.
                    var status = g.Any(l => l.Status == LapStatus.Valid) ? LapStatus.Valid : g.First().Status;
                    return new Lap(ix, g.Key, status, g);
                })
                .ToList();
        }

        public IReadOnlyCollection<Pitstop> GetStopsForCompetitor(RaceCompetitor raceCompetitor)
        {
            // Each lap marked in or out of the pits gives one stop. Its entry and exit passings
            // come from StopTimeOfDays and may be null.
            return GetLapsForCompetitor(raceCompetitor)
                .Where(l => l.InPit || l.LeftPits)
                .Select(l =>
                {
                    var (pitIn, pitOut) = l.StopTimeOfDays;
                    return new Pitstop
                    {
                        RaceCompetitor = raceCompetitor,
                        Session = _session,
                        LapNumber = l.LapNumber,
                        StartPassing = pitIn,
                        EndPassing = pitOut
                    };
                })
                .ToList();
        }

        public TimeStamp MedianLaptime(int raceCompetitorId)
        {
            // Uses only complete, positively numbered Valid laps with a positive time. Unassigned
            // groups are addressed by their negative display transponder.
            return TimeStamp.Median(CountedLapTimes(raceCompetitorId), _session?.MaxPrecision ?? TimeStamp.Precision.Thousandths);
        }

        public TimeStamp BestLaptime(int raceCompetitorId)
        {
            // Zero when no lap qualifies.
            return CountedLapTimes(raceCompetitorId).DefaultIfEmpty(TimeStamp.Zero).Min();
        }

        public (Passing, IReadOnlyCollection<Lap>) AddAuxInput(AuxInput auxInput, TimeStamp photocellMatchThreshold)
        {
            // The input is kept even when no passing matches it, so a later AddPassing on the same
            // loop can still claim it.
            _auxInputs.Add(auxInput);
            var passing = FindPassingForAuxInput(auxInput, photocellMatchThreshold);
            passing?.AddAuxInput(auxInput);
            Rebuild();
            return (passing, GetSessionLaps(true));
        }

        public IReadOnlyCollection<Lap> RemoveAuxInput(AuxInput auxInput)
        {
            _auxInputs.Remove(auxInput);
            auxInput.Passing?.RemoveAuxInput(auxInput);
            Rebuild();
            return GetSessionLaps(true);
        }

        /// <summary>
        /// Adds a passing, matching a waiting photocell input on the same loop to it when one is
        /// within the threshold. A start/finish passing closer than the minimum lap time to the
        /// competitor's previous crossing is kept but ignored.
        /// </summary>
        public (IReadOnlyCollection<Passing>, IReadOnlyCollection<CompetitorLap>, AuxInput, IReadOnlyCollection<Lap>) AddPassing(
            Passing passing,
            TimeStamp? minimumLaptime,
            TimeStamp photocellMatchThreshold)
        {
            AuxInput matched = null;
            // Matching is skipped when the threshold is not positive or the passing has no loop.
            // Only undiscarded, unclaimed inputs on the same loop within the threshold qualify,
            // nearest first: with a 0.05s threshold, inputs 0.02s and 0.04s away give the first.
            if (photocellMatchThreshold > TimeStamp.Zero && passing.Loop != null)
            {
                matched = _auxInputs
                    .Where(a => !a.Discarded && a.Passing == null && a.Loop?.Id == passing.Loop.Id)
                    .Where(a => Distance(a.RawTimestamp, passing.RawTimestamp) <= photocellMatchThreshold)
                    .OrderBy(a => Distance(a.RawTimestamp, passing.RawTimestamp))
                    .FirstOrDefault();
                if (matched != null)
                {
                    passing.AddAuxInput(matched);
                }
            }

            // The minimum-lap check applies only to a valid finish-loop passing. The new passing
            // is not yet in _passings, so it cannot match itself.
            if (minimumLaptime.HasValue && minimumLaptime.Value > TimeStamp.Zero && passing.Status == PassingStatus.Valid
                && passing.Loop != null && passing.Loop.IsFinish)
            {
                var previous = _passings
                    .Where(p => SameCompetitor(p, passing) && p.Loop != null && p.Loop.IsFinish && p.Status == PassingStatus.Valid)
                    .Where(p => p.PrimaryRawTimestamp.Item1 <= passing.PrimaryRawTimestamp.Item1)
                    .OrderByDescending(p => p.PrimaryRawTimestamp.Item1)
                    .FirstOrDefault();
                // The gap is measured on primary timestamps. For example, with a 20s minimum, a
                // previous crossing at 100s and this one at 112s, the 12s gap marks it Ignored, so
                // Rebuild leaves it out.
                if (previous != null && passing.PrimaryTimestamp.Item1 - previous.PrimaryTimestamp.Item1 < minimumLaptime.Value)
                {
                    passing.Status = PassingStatus.Ignored;
                }
            }

            // The passing is added before Rebuild so its own lap is included in what is returned.
            _passings.Add(passing);
            Rebuild();
            return (new[] { passing }, FindCompetitorLaps(passing)?.Laps ?? new List<CompetitorLap>(), matched, GetSessionLaps(true));
        }

        public (IReadOnlyCollection<Passing>, IReadOnlyCollection<Lap>) RemovePassing(Passing passing)
        {
            _passings.Remove(passing);
            // The copy lets RemovePassing detach each aux input while looping. The inputs
            // themselves stay in _auxInputs.
            foreach (var aux in passing.AuxInputs.ToList())
            {
                passing.RemoveAuxInput(aux);
            }

            Rebuild();
            // The removed passing is not reported back; only the new session laps are.
            return (new Passing[0], GetSessionLaps(true));
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetRaceStartTime(TimeStamp startTimestamp)
        {
            // BuildLaps reads the race start from _session, so the session must already hold the
            // new start when this is called.
            Rebuild();
            return (Enumerable.Empty<Passing>(), GetSessionLaps(true));
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetFirstPassing(Passing passing)
        {
            // Valid passings of every competitor that are strictly earlier by raw time become
            // not-started. The given passing keeps its status. NoRecordNotStarted is not an
            // ignored status, so these passings still form laps carrying the converted status.
            return SetStatus(_passings.Where(p => p.PrimaryRawTimestamp.Item1 < passing.PrimaryRawTimestamp.Item1 && p.Status == PassingStatus.Valid),
                PassingStatus.NoRecordNotStarted);
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetFirstFinisher(Passing passing)
        {
            // As with the race start, the chequered flag is read from _session during Rebuild.
            Rebuild();
            return (new[] { passing }, GetSessionLaps(true));
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetPassingStatus(IEnumerable<Passing> passings, PassingStatus status)
        {
            return SetStatus(passings, status);
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) DisallowLapTimes(IEnumerable<Passing> passings)
        {
            return SetLapTimeDisallowed(passings, true);
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) AllowLapTimes(IEnumerable<Passing> passings)
        {
            return SetLapTimeDisallowed(passings, false);
        }

        /// <summary>
        /// Nothing before a false start counts: every valid passing goes back to before the start.
        /// </summary>
        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) FalseStart()
        {
            // Every valid passing in the session is affected, whatever its time.
            return SetStatus(_passings.Where(p => p.Status == PassingStatus.Valid), PassingStatus.NoRecordNotStarted);
        }

        /// <summary>
        /// A restart after a red flag: valid passings from the restart time on no longer count.
        /// </summary>
        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) FalseStartRedFlagRestart(TimeStamp timestamp)
        {
            // Compared on primary timestamps, so a passing exactly at the restart time is
            // included.
            return SetStatus(_passings.Where(p => p.Status == PassingStatus.Valid && p.PrimaryTimestamp.Item1 >= timestamp),
                PassingStatus.NoRecordRed);
        }

        /// <summary>
        /// Every passing that ends a lap after the given lap number takes the given status.
        /// </summary>
        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) RollbackToLap(int lapNumber, LapStatus rollbackPassingStatus)
        {
            // Collects every passing of complete Valid laps numbered above lapNumber, sector
            // passings included. For example, rolling back to lap 10 affects laps 11 and later.
            // Checkered and AfterFinish laps are left as they are.
            var passings = _competitorLaps
                .SelectMany(c => c.Laps)
                .Where(l => l.IsComplete && l.LapNumber > lapNumber && l.Status == LapStatus.Valid)
                .SelectMany(l => l.Passings)
                .Distinct()
                .ToList();
            return SetStatus(passings, rollbackPassingStatus.ToPassingStatus());
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) AssignLap(long lapPassingId, RaceCompetitor raceCompetitor)
        {
            // Only this one passing moves. Other passings of the same lap stay with their current
            // owner.
            var passing = _passings.FirstOrDefault(p => p.Id == lapPassingId);
            if (passing == null)
            {
                return (Enumerable.Empty<Passing>(), GetSessionLaps(true));
            }

            passing.RaceCompetitor = raceCompetitor;
            Rebuild();
            return (new[] { passing }, GetSessionLaps(true));
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) UpdateManualPassingTimestamp(int raceCompetitorId, long passingId, RawTimeStamp timestamp)
        {
            // Only manual passings of that competitor qualify. An id of 0 selects manual passings
            // that have no competitor.
            var passing = _passings.FirstOrDefault(p => p.Id == passingId
                                                        && p.Source == PassingSource.Manual
                                                        && (p.RaceCompetitor?.Id ?? 0) == raceCompetitorId);
            if (passing == null)
            {
                return (Enumerable.Empty<Passing>(), GetSessionLaps(true));
            }

            passing.RawTimestamp = timestamp;
            Rebuild();
            return (new[] { passing }, GetSessionLaps(true));
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) UnassignLaps(RaceCompetitor raceCompetitor)
        {
            // Matches by reference or by equal positive Id, so a different object for the same
            // stored competitor is caught.
            var passings = _passings.Where(p => p.RaceCompetitor != null && SameRaceCompetitor(p.RaceCompetitor, raceCompetitor)).ToList();
            passings.ForEach(p => p.RaceCompetitor = null);
            Rebuild();
            return (passings, GetSessionLaps(true));
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) IgnoreUnmatchedPassingsForTransponder(int transponder, PassingStatus status)
        {
            // Only passings with no competitor are affected. Assigned passings with the same
            // transponder number keep their status.
            return SetStatus(_passings.Where(p => p.RaceCompetitor == null && p.Transponder == transponder), status);
        }

        public (IEnumerable<Passing>, IReadOnlyCollection<Lap>) IgnorePassingsForCompetitor(RaceCompetitor raceCompetitor, PassingStatus status)
        {
            return SetStatus(_passings.Where(p => p.RaceCompetitor != null && SameRaceCompetitor(p.RaceCompetitor, raceCompetitor)), status);
        }

        /// <summary>
        /// Splits one lap into several equal laps, for laps where crossings were missed: manual
        /// passings are added at even times between the lap's start and end.
        /// </summary>
        public (IEnumerable<Passing>, IEnumerable<CompetitorLap>, IReadOnlyCollection<Lap>) SplitLap(Passing lapToSplit, int splitInto)
        {
            // The lap is found by its end passing. Laps with no start passing, such as lap 1 timed
            // from the race start, cannot be split, and splitInto below 2 changes nothing.
            var lap = _competitorLaps.SelectMany(c => c.Laps).FirstOrDefault(l => l.EndPassing?.Passing == lapToSplit);
            if (lap == null || splitInto < 2 || lap.StartPassing == null)
            {
                return (Enumerable.Empty<Passing>(), Enumerable.Empty<CompetitorLap>(), GetSessionLaps(true));
            }

            var start = lap.StartPassing.Passing.RawTimestamp;
            // Integer division of the raw span. For example, a start at 100s, an end at 190s and a
            // split into 3 give a 30s step and new passings at 130s and 160s. The original end
            // passing closes the last part.
            var step = (lapToSplit.RawTimestamp.LongValue - start.LongValue) / splitInto;
            var added = new List<Passing>();
            for (var i = 1; i < splitInto; i++)
            {
                // New passings use the end passing's loop, transponder and competitor, so they are
                // finish crossings that BuildLaps turns into laps.
                var passing = Passing.Create(lapToSplit.Loop, lapToSplit.Transponder, new RawTimeStamp(start.LongValue + step * i), 0, 0,
                    _session, lapToSplit.RaceCompetitor, PassingStatus.Valid, PassingSource.Manual);
                _passings.Add(passing);
                added.Add(passing);
            }

            Rebuild();
            return (added, FindCompetitorLaps(lapToSplit)?.Laps ?? new List<CompetitorLap>(), GetSessionLaps(true));
        }

        /// <summary>
        /// Gives the competitor the passings of the transponder that no competitor had yet.
        /// </summary>
        public (IEnumerable<Passing>, IEnumerable<CompetitorLap>, IReadOnlyCollection<Lap>) UpdateMapping(RaceCompetitor raceCompetitor, Transponder transponder)
        {
            // Matches on the long number or on the display transponder equal to the transponder's
            // Id, but only among unassigned passings.
            var passings = _passings
                .Where(p => p.RaceCompetitor == null && (p.Transponder == transponder.LongNumber || p.DisplayTransponder == transponder.Id))
                .ToList();
            passings.ForEach(p => p.RaceCompetitor = raceCompetitor);
            Rebuild();
            return (passings, GetLapsForCompetitor(raceCompetitor), GetSessionLaps(true));
        }

        public (IReadOnlyCollection<Passing>, IReadOnlyCollection<Lap>) SwitchCompetitor(RaceCompetitor from, RaceCompetitor to)
        {
            // If to already has passings, both sets form one group at the next rebuild.
            var passings = _passings.Where(p => p.RaceCompetitor != null && SameRaceCompetitor(p.RaceCompetitor, from)).ToList();
            passings.ForEach(p => p.RaceCompetitor = to);
            Rebuild();
            return (passings, GetSessionLaps(true));
        }

        private (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetStatus(IEnumerable<Passing> passings, PassingStatus status)
        {
            // Only passings whose status actually changes are set and returned, but Rebuild runs
            // even when none change.
            var changed = passings.Where(p => p.Status != status).ToList();
            changed.ForEach(p => p.Status = status);
            Rebuild();
            return (changed, GetSessionLaps(true));
        }

        private (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetLapTimeDisallowed(IEnumerable<Passing> passings, bool disallowed)
        {
            var changed = passings.Where(p => p.LapTimeDisallowed != disallowed).ToList();
            changed.ForEach(p => p.LapTimeDisallowed = disallowed);
            Rebuild();
            return (changed, GetSessionLaps(true));
        }

        private IEnumerable<TimeStamp> CountedLapTimes(int raceCompetitorId)
        {
            return _competitorLaps
                .Where(c => (c.RaceCompetitor?.Id ?? -c.DisplayTransponder) == raceCompetitorId)
                .SelectMany(c => c.Laps)
                .Where(l => l.IsComplete && l.LapNumber > 0 && l.Status == LapStatus.Valid && l.LapTime.Time > TimeStamp.Zero)
                .Select(l => l.LapTime.Time);
        }

        private Passing FindPassingForAuxInput(AuxInput auxInput, TimeStamp threshold)
        {
            if (threshold <= TimeStamp.Zero || auxInput.Loop == null)
            {
                return null;
            }

            // A candidate is a transponder passing on the same loop that holds no undiscarded aux
            // input yet; the nearest one within the threshold wins.
            return _passings
                .Where(p => p.Loop?.Id == auxInput.Loop.Id && p.IsTransponder && !p.AuxInputs.Any(a => !a.Discarded))
                .Where(p => Distance(p.RawTimestamp, auxInput.RawTimestamp) <= threshold)
                .OrderBy(p => Distance(p.RawTimestamp, auxInput.RawTimestamp))
                .FirstOrDefault();
        }

        private static TimeStamp Distance(RawTimeStamp a, RawTimeStamp b)
        {
            return new TimeStamp(Math.Abs(a.LongValue - b.LongValue));
        }

        private CompetitorLaps FindCompetitorLaps(RaceCompetitor raceCompetitor)
        {
            // A null competitor gives null rather than the unassigned group.
            return raceCompetitor == null
                ? null
                : _competitorLaps.FirstOrDefault(c => c.RaceCompetitor != null && SameRaceCompetitor(c.RaceCompetitor, raceCompetitor));
        }

        private CompetitorLaps FindCompetitorLaps(Passing passing)
        {
            return passing.RaceCompetitor != null
                ? FindCompetitorLaps(passing.RaceCompetitor)
                : _competitorLaps.FirstOrDefault(c => c.RaceCompetitor == null && c.Transponder == passing.Transponder);
        }

        private static bool SameRaceCompetitor(RaceCompetitor a, RaceCompetitor b)
        {
            // Competitors with an Id of zero or below are unsaved and match only themselves.
            return ReferenceEquals(a, b) || a.Id > 0 && a.Id == b.Id;
        }

        private static bool SameCompetitor(Passing a, Passing b)
        {
            // An assigned and an unassigned passing never count as the same competitor, even with
            // the same transponder.
            if (a.RaceCompetitor != null || b.RaceCompetitor != null)
            {
                return a.RaceCompetitor != null && b.RaceCompetitor != null && SameRaceCompetitor(a.RaceCompetitor, b.RaceCompetitor);
            }

            return a.Transponder == b.Transponder;
        }

        /// <summary>
        /// Works every competitor's laps out from the passings.
        /// </summary>
        private void Rebuild()
        {
            // Passings without a loop, with an ignored status, or on an assignment-only loop are
            // left out of every lap.
            var usable = _passings.Where(p => p.Loop != null && !IgnoredStatuses.Contains(p.Status) && !p.Loop.IsAssignmentOnly).ToList();

            // Unsaved competitors are keyed by object identity so separate objects stay apart. The
            // prefixes keep competitor 5 and transponder 5 in different groups.
            var byCompetitor = usable
                .GroupBy(p => p.RaceCompetitor != null
                    ? "rc" + (p.RaceCompetitor.Id > 0 ? p.RaceCompetitor.Id.ToString() : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(p.RaceCompetitor).ToString())
                    : "tx" + p.Transponder);

            _competitorLaps = byCompetitor
                .Select(g =>
                {
                    // The group's first passing in collection order, not time order, supplies the
                    // transponder and display transponder.
                    var first = g.First();
                    // Passings with equal raw times are ordered by passing number.
                    var laps = BuildLaps(first.RaceCompetitor, first.Transponder, first.DisplayTransponder,
                        g.OrderBy(p => p.PrimaryRawTimestamp.Item1).ThenBy(p => p.PassingNumber).ToList());
                    return new CompetitorLaps(_session, first.RaceCompetitor, first.Transponder, first.DisplayTransponder, laps);
                })
                .ToList();
        }

        /// <summary>
        /// Crossings before the race start are formation laps, numbered back from -1. After the
        /// start each crossing completes the next lap, the first one timed from the start. In a
        /// session whose clock started on a crossing of the line, each competitor's first crossing
        /// from the start is lap 0 and opens lap 1. From the chequered flag, the first crossing is
        /// the chequered lap and later ones run after the finish. Passings between crossings belong
        /// to the lap they fall in.
        /// </summary>
        private List<CompetitorLap> BuildLaps(RaceCompetitor raceCompetitor, int transponder, int displayTransponder, List<Passing> passings)
        {
            var laps = new List<CompetitorLap>();
            var raceStart = _session?.RaceStartTimestamp;
            // Laps are numbered from the start only in race session types with a race start;
            // otherwise every crossing counts up from 0.
            var fromRaceStart = raceStart.HasValue && _session?.SessionType != null && _session.SessionType.IsRace;
            var chequered = _session?.ChequeredFlagTimestamp;
            // This checks every passing in the session, not just this competitor's. A finish
            // crossing exactly at the race start means the clock started on the line.
            var startedOnCrossing = fromRaceStart && _passings.Any(p => p.Loop != null && p.Loop.IsFinish && p.PrimaryTimestamp.Item1 == raceStart.Value);

            // This competitor's crossings before the start set the first formation number. For
            // example, three such crossings are numbered -3, -2 and -1 in time order.
            var crossingsBeforeStart = fromRaceStart
                ? passings.Count(p => p.Loop.IsFinish && p.PrimaryTimestamp.Item1 < raceStart.Value)
                : 0;

            var current = new List<Passing>();
            Passing previousCrossing = null;
            var formationNumber = -crossingsBeforeStart;
            var lapNumber = 0;
            var takenChequered = false;

            foreach (var passing in passings)
            {
                // Non-finish passings collect into the open lap until a finish crossing closes it.
                current.Add(passing);
                if (!passing.Loop.IsFinish)
                {
                    continue;
                }

                var beforeStart = fromRaceStart && passing.PrimaryTimestamp.Item1 < raceStart.Value;
                LapStatus status;
                int number;
                TimeStamp? startTimestamp = null;
                Passing startPassing = previousCrossing;

                if (beforeStart)
                {
                    number = formationNumber++;
                    status = passing.Status == PassingStatus.Valid ? LapStatus.Regular : passing.Status.ToLapStatus();
                }
                else
                {
                    // When the clock did not start on a crossing, the first crossing after the
                    // start ends lap 1, timed from the race start with no start passing. Otherwise
                    // that crossing becomes lap 0, with the previous crossing, possibly a
                    // formation one, as its start.
                    if (fromRaceStart && lapNumber == 0 && !startedOnCrossing)
                    {
                        lapNumber = 1;
                        startPassing = null;
                        startTimestamp = raceStart.Value;
                    }

                    number = lapNumber++;
                    // A valid passing gives a Valid lap whenever the session has a race start, and
                    // a Regular lap without one.
                    status = passing.Status == PassingStatus.Valid
                        ? fromRaceStart || raceStart.HasValue ? LapStatus.Valid : LapStatus.Regular
                        : passing.Status.ToLapStatus();

                    // The first valid crossing at or after the chequered flag is the chequered
                    // lap, and later valid ones are AfterFinish.
                    if (chequered.HasValue && status == LapStatus.Valid && passing.PrimaryTimestamp.Item1 >= chequered.Value)
                    {
                        status = takenChequered ? LapStatus.AfterFinish : LapStatus.Checkered;
                        takenChequered = true;
                    }
                }

                var lap = new CompetitorLap(_session, raceCompetitor, transponder, displayTransponder, number, status,
                    startPassing, passing, current, startTimestamp);
                // The estimate is the previous lap's time, so a lap following a 61.2s lap is
                // estimated at 61.2s.
                if (laps.Count > 0 && laps[laps.Count - 1].IsComplete)
                {
                    lap.EstimatedLaptime = laps[laps.Count - 1].LapTime.Time;
                }

                laps.Add(lap);
                previousCrossing = passing;
                current = new List<Passing>();
            }

            if (current.Count > 0)
            {
                // Passings after the last crossing form an incomplete lap. It is numbered 1 when
                // no race lap has been run yet and the clock did not start on a crossing,
                // otherwise it takes the next number. It is timed from the race start only when
                // there was no earlier crossing.
                var status = fromRaceStart && current[0].PrimaryTimestamp.Item1 < raceStart.Value ? LapStatus.Regular
                    : raceStart.HasValue ? LapStatus.Valid : LapStatus.Regular;
                var incomplete = new CompetitorLap(_session, raceCompetitor, transponder, displayTransponder,
                    fromRaceStart && lapNumber == 0 && !startedOnCrossing && status == LapStatus.Valid ? 1 : lapNumber, status,
                    previousCrossing, null, current,
                    previousCrossing == null && raceStart.HasValue ? raceStart : null)
                {
                    EstimatedLaptime = laps.LastOrDefault(l => l.IsComplete)?.LapTime.Time
                };
                laps.Add(incomplete);
            }

            // Only the last complete lap with a negative number is marked as the final formation
            // lap.
            var lastFormation = laps.LastOrDefault(l => l.IsComplete && l.LapNumber < 0);
            if (lastFormation != null)
            {
                lastFormation.IsFinalFormationLap = true;
            }

            // For example, a median of 60s flags every complete lap over 108s as a possible double
            // lap, whatever its status. With no valid race lap the median is zero and no flag is
            // set.
            var median = TimeStamp.Median(laps.Where(l => l.IsComplete && l.LapNumber > 0 && l.Status == LapStatus.Valid).Select(l => l.LapTime.Time),
                TimeStamp.Precision.Thousandths);
            if (median > TimeStamp.Zero)
            {
                foreach (var lap in laps.Where(l => l.IsComplete && l.LapNumber > 0))
                {
                    lap.PossibleDoubleLap = lap.LapTime.Time > median * 1.8;
                }
            }

            return laps;
        }
    }
}
