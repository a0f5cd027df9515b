/*
 * Turns raw loop detections into stored passings for the current session and works out which race
 * competitor a transponder belongs to. GetPassingStatus grades each detection from the race state,
 * the set of running transponders and red-flag bookkeeping. CreatePassing hands the passing to the
 * session, persists it and raises lap and aux-input notifications. AddPassing adds first-passing,
 * run-start and session-finish handling on top. Competitor lookup uses the
 * transponder-to-competitor cache, the transponder-to-kart-number map, event competitors with
 * matching transponders, and auto-assignment from a banked per-event queue or a queue of
 * unassigned competitors. SetSessionState keeps _previousState, _runningCompetitors and the
 * chequered-flag timestamp in step with every race-state change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using Newtonsoft.Json;
using NHibernate.Criterion;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Model;

namespace RaceManagement.Timing.Engine
{
    public partial class TimingEngine : ITimingEngine, IDisposable
    {
        #region Private Methods

        /// <summary>
        /// Stores one detection through CreatePassing, then applies finish-loop, start-loop and
        /// session-end side effects, and returns the Id of the new passing whatever status it was
        /// given.
        /// </summary>
        private long AddPassing(Loop loop, PassingRecord passing, int tx, PassingStatus status,
            RaceCompetitor competitor, int transponderId, bool isFirstPassing, TimeStamp timeStamp,
            bool sessionFinished, bool isRestart, string kartNumber)
        {
            // The detection's fields are copied one to one; tx is the transponder used for
            // matching, while transponderId is passed as the display transponder.
            var pass = CreatePassing(loop, passing.PassingNumber, tx, passing.Timestamp, passing.Time,
                passing.Hits, passing.Signal, status, Race, competitor, passing.Source, transponderId, passing.LowBattery, passing.IsResend, passing.Utc,
                passing.GpsSyncOk, passing.Noise);

            // Only the finish loop can mark a first passing, and only when a session is loaded.
            if (loop.IsFinish && isFirstPassing && Race != null)
            {
                // A first passing counts when no race start is recorded or the start is at or
                // after this passing; with a start at 100 and a passing at 95 it is set, with a
                // passing at 105 it is skipped.
                if (!Race.RaceStartTimestamp.HasValue || Race.RaceStartTimestamp >= pass.PrimaryTimestamp.Item1)
                {
                    SetFirstPassing(pass, false, isRestart);
                }
            }

            // The run start is taken from the first valid start-loop passing only; later
            // start-loop passings keep the value already set.
            if (competitor != null && loop.IsStart && status == PassingStatus.Valid)
            {
                if (!competitor.RunStartTime.HasValue)
                {
                    competitor.SetRunStartTime(passing.Time, kartNumber);
                    UpdateCompetitor(competitor);
                }
            }

            // The session is closed after the passing is stored, so the finishing passing is
            // already part of the session when the status changes.
            if (sessionFinished)
            {
                SetSessionAsFinished();
            }

            // Results listeners are told on every call, including passings graded as no-record.
            OnResultsChanged();
            return pass.Id;
        }

        /// <summary>
        /// The session's end temperature is left as it is when no track temperature reading is
        /// held.
        /// </summary>
        private void SetEndTrackTemp(Session race)
        {
            if (_trackTemp.HasValue)
            {
                race.EndTrackTemp = _trackTemp;
            }
        }

        /// <summary>
        /// The session's start temperature is left as it is when no track temperature reading is
        /// held.
        /// </summary>
        private void SetStartTrackTemp(Session race)
        {
            if (_trackTemp.HasValue)
            {
                race.StartTrackTemp = _trackTemp;
            }
        }

        /// <summary>
        /// The banked per-event queue is used first; otherwise the unassigned queue is drained
        /// until a competitor that is still unassigned is found. The competitor passed in is
        /// returned unchanged when nothing could be allocated.
        /// </summary>
        private RaceCompetitor AutoAssignCompetitor(Session ses, RaceCompetitor competitor, int transponderId,
            Kart kart)
        {
            var allocated = false;

            // if event has banked kart, allocate one
            if (_competitorQueue.TryGetValue(Event.Id, out var q) && q.Count > 0)
            {
                // Dequeuing removes the banked entry for good, so each banked competitor is handed
                // out once.
                var e = q.Dequeue();
                _logger.Info($"Auto allocating event competitor {e.EventCompetitorId} to tx {transponderId}, kart {kart?.Class} {kart?.Number}");
                // The mapping is limited to this session and carries the booked session of the
                // banked entry.
                competitor = AddCompetitorMapping(e.EventCompetitorId, transponderId, useForRestOfevent: false, kart: kart, bookedSessionId: e.BookedSessionId);
                // Lets subscribers know that this event's banked queue has shrunk.
                _competitorQueueChanged.OnNext(Event.Id);
                allocated = true;
            }
            else
            {
                while (_unassignedCompetitors.Count > 0)
                {
                    // Entries that have since got a kart are dequeued and dropped, so they are
                    // never offered again.
                    var raceCompetitor = _unassignedCompetitors.Dequeue();
                    if (IsUnassigned(raceCompetitor))
                    {
                        competitor = raceCompetitor;

                        // Any kart still linked to the competitor in the session is released
                        // before the new transponder is mapped.
                        ses?.UnassignKart(competitor, false);
                        _logger.Info($"Auto allocating event competitor {raceCompetitor.EventCompetitorId} to tx {transponderId}, kart {kart?.Class} {kart?.Number}");
                        
                        // The queued competitor itself is mapped, so the return value of this call
                        // is not needed here.
                        AddCompetitorMapping(competitor, transponderId, false, kart: kart);
                        allocated = true;
                        break;
                    }
                }
            }

            // The failure is only logged when a kart was found for the transponder.
            if (!allocated && kart != null)
            {
                _logger.Info($"Unable to auto allocate kart. CompetitorQueue [{_competitorQueue.Count}], UnassignedCompetitors: [{_unassignedCompetitors.Count}]");
            }

            return competitor;
        }

        /// <summary>
        ///     Rebuilds the unassigned competitors.
        /// </summary>
        /// <param name="unassignedCompetitorsInGridOrder">The unassigned competitors in grid order.</param>
        private void RebuildUnassignedCompetitors(IOrderedEnumerable<RaceCompetitor> unassignedCompetitorsInGridOrder)
        {
            // The queue is emptied every time but refilled only for communal swap; with other
            // assignment types it stays empty and auto-assignment relies on the banked queue
            // alone. Duplicates by Id are dropped, keeping the first in grid order: ids 5, 3, 5
            // give a queue of 5 then 3.
            _unassignedCompetitors.Clear();

            if (Event.KartAssignmentType == KartAssignmentType.CommunalSwap)
            {
                // Ensure there are no duplicates of competitors in the queue
                var ids = new HashSet<int>();
                foreach (var comp in unassignedCompetitorsInGridOrder)
                {
                    if (!ids.Contains(comp.Id))
                    {
                        _unassignedCompetitors.Enqueue(comp);
                        ids.Add(comp.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Lookups run in a fixed order, and the first one that gives an unambiguous match wins.
        /// With a kart, only a match on both its transponder and name is tried. Without one, it
        /// tries the kart-number map, then racing event competitors in the session's groups with
        /// the short or long number, then kart-number or competitor-number matches. Auto-assignment
        /// is the last step.
        /// </summary>
        private RaceCompetitor FindCompetitorForKart(Kart kart, int transponderId, int longTransponderNumber)
        {
            if (kart != null)
            {
                // find one with tx
                var competitor = Event.EventCompetitors.FirstOrDefault(x => x.TransponderNumber == kart.TransponderNumber && x.Name == kart.Name);
                if (competitor != null)
                {
                    return AddCompetitorMapping(competitor.Id, transponderId, useForRestOfevent: false, kart: kart);
                }

                // With a known kart and no name and transponder match, no other route is tried.
                return null;
            }

            // A transponder that has moved to another kart is resolved through its kart number
            // among active competitors whose run is not complete.
            if (UseTransponderMap(Race) && _transponderNumberMap.TryGetValue(transponderId, out var kartNumber))
            {
                // transponder has moved. Look for the kart number; there may be more than one competitor for the same kart number
                var competitors = Race.ActiveRaceCompetitors
                    .Where(c => c.KartNumber == kartNumber && !c.RunComplete.IsTrue()).ToList();
                // A single match is cached against the transponder, so later passings find it
                // directly in _competitorTransponderMap.
                if (competitors.Count == 1)
                {
                    _competitorTransponderMap[transponderId] = competitors[0];
                    return competitors[0];
                }

                // Several competitors share this kart number, so the choice is ambiguous and
                // nothing is returned.
                if (competitors.Count > 1)
                {
                    return null;
                }
            }

            // find a competitor that races in this session and has the same tx, then find one in the correct group
            var matchingEventCompetitors = Event.EventCompetitors.Where(c =>
            {
                if (c.IsRacing)
                {
                    // Either the short transponder id or the long number may be the one stored on
                    // the event competitor.
                    return (c.TransponderNumber == transponderId ||
                            c.TransponderNumber == longTransponderNumber) &&
                           Race.Groups.Any(g => g.Equals(c.Group));
                }

                return false;
            }).ToList();

            if (matchingEventCompetitors.Count == 0 && UseTransponderMap(Race) &&
                _transponderNumberMap.TryGetValue(transponderId, out kartNumber))
            {
                // Only racing event competitors that are not yet in this session are candidates,
                // so a kart number already used in the race is not taken twice.
                matchingEventCompetitors = Event.EventCompetitors
                    .Where(ec => ec.IsRacing && ec.KartNumber == kartNumber &&
                                 Race.RaceCompetitors.All(x => x.EventCompetitorId != ec.Id)).ToList();

                if (matchingEventCompetitors.Count == 0 && Event != null && Event.RetainKartAcrossSessions)
                {
                    // karts retained across sessions: match on competitor number instead
                    matchingEventCompetitors = Event.EventCompetitors
                        .Where(ec => ec.IsRacing && ec.Number == kartNumber &&
                                     Race.RaceCompetitors.All(x => x.EventCompetitorId != ec.Id)).ToList();
                }

                // Only a single match is mapped; several matches fall through to the auto-assign
                // step with this list.
                if (matchingEventCompetitors.Count == 1)
                {
                    return AddCompetitorMapping(matchingEventCompetitors.First().Id, transponderId,
                        useForRestOfevent: false);
                }
            }

            // When auto-assignment is off, even a unique transponder match from the earlier search
            // is not mapped and null is returned.
            if (Race.AutoAssignTx)
            {
                // Keeps candidates whose group Id is one of the session's groups; the kart-number
                // search above did not filter by group.
                if (matchingEventCompetitors.Count > 1)
                {
                    // there is more than one competitor for this tx. select one for group 1.
                    matchingEventCompetitors = matchingEventCompetitors.Where(c =>
                        Race.Groups.Any(g => g.Id == c.Group.Id)).ToList();
                }

                if (matchingEventCompetitors.Count > 1)
                {
                    _logger.WarnFormat("Attempt to auto assign tx {0} failed - multiple competitors for transponder",
                        transponderId);
                }

                if (matchingEventCompetitors.Count == 1)
                {
                    return AddCompetitorMapping(matchingEventCompetitors.First().Id, transponderId,
                        useForRestOfevent: false);
                }
            }

            return null;
        }

        /// <summary>
        /// A competitor counts as unassigned when flagged so, or when it has no karts and a blank
        /// kart number; one with no karts but kart number "7" is assigned.
        /// </summary>
        private bool IsUnassigned(RaceCompetitor raceCompetitor)
        {
            return raceCompetitor.KartUnassigned || ((raceCompetitor.Karts == null || raceCompetitor.Karts.Count == 0) && string.IsNullOrWhiteSpace(raceCompetitor.KartNumber));
        }

        /// <summary>
        /// The engine-wide setting must be on in both cases; a loaded session's own setting takes
        /// precedence over the event's.
        /// </summary>
        private bool UseTransponderMap(Session ses)
        {
            if (ses != null)
            {
                return _settings.UseTransponderMap && ses.UseTransponderMap();
            }

            return _settings.UseTransponderMap && Event != null && Event.UseTransponderMap;
        }

        /// <summary>
        /// Item1 tells whether a competitor was found; Item2 is that competitor or null.
        /// </summary>
        private Tuple<bool, RaceCompetitor> GetCompetitorForTransponder(int transponderId)
        {
            // Transponder 0 is treated as no transponder and is never looked up.
            if (transponderId == 0)
            {
                return Tuple.Create(false, (RaceCompetitor) null);
            }

            var competitorFound = _competitorTransponderMap.TryGetValue(transponderId, out var raceCompetitor);
            // The kart-number fallback is skipped for communal swap.
            if (!competitorFound && UseTransponderMap(Race) && Event.KartAssignmentType != KartAssignmentType.CommunalSwap)
            {
                // if operating in communal, no point looking up the mapped kart nimber. It will be already assigned or should be queued.
                if (_transponderNumberMap.TryGetValue(transponderId, out var kartNumber))
                {
                    // The kart number is compared ordinally, so "07" does not match "7"; removed
                    // competitors are skipped.
                    var supersede = Race.ActiveRaceCompetitors.FirstOrDefault(x =>
                        string.Equals(kartNumber, x.KartNumber, StringComparison.Ordinal) && !x.Removed);

                    if (supersede != null)
                    {
                        _competitorTransponderMap[transponderId] =
                            supersede; // we have a new Transponder that is mapped to this competitor
                        // Only positive ids are kept as the temporary transponder; a negative id
                        // clears it.
                        supersede.TempTransponder = transponderId > 0 ? transponderId : (int?) null;

                        raceCompetitor = supersede;
                        competitorFound = true;
                    }
                }
            }

            return Tuple.Create(competitorFound, raceCompetitor);
        }

        /// <summary>
        /// Returns a kart only when the session has no groups or some non-archived kart belongs to
        /// a class raced in one of its groups; the long number is tried before the short id.
        /// </summary>
        private Kart GetKartForTransponder(int txLongNumber, int transponderId)
        {
            if (Race != null && (Race.Groups.Count() == 0 || _karts.Values.Any(k =>
                    k.Archived == false && Race.Groups.Any(g => g.RaceClass.Id == k.Class.Id))))
            {
                using (_instrumentation.Instrument())
                {
                    // Long is preferred so lets see whats there
                    if (!_karts.TryGetValue(txLongNumber, out var val))
                    {
                        _karts.TryGetValue(transponderId, out val);
                    }

                    return val;
                }
            }

            return null;
        }

        /// <summary>
        /// Marks the session finished, stores it, stops the session timer, starts any auto-printing
        /// and moves the race state to Ended.
        /// </summary>
        private void SetSessionAsFinished()
        {
            using (_instrumentation.Instrument())
            {
                var existingSessionStatus = Race.Status;
                // A confirmed result is kept and never overwritten by Finished.
                if (Race.Status != RaceStatus.ResultConfirmed)
                {
                    // When the result is already confirmed, only the temperature, timer and state
                    // are updated.
                    Race.ChangeStatus(RaceStatus.Finished);
                }

                SetEndTrackTemp(Race);
                // The second argument tells the update whether the status actually changed in this
                // call.
                UpdateSession(Race, Race.Status != existingSessionStatus);

                _sessionTimer.Stop(_systemTime.Now);
                // only print if it has NOT been manually stopped, this will print twice if stopped later
                if (existingSessionStatus == RaceStatus.InProgress)
                {
                    if (Race.NumCompetitorResultsToPrint > 0)
                    {
                        _logger.Info($"Auto printing competitor results for session {Race.Id} [{Race.Name} {Race.RaceStartTime:HH:mm.ss}]");
                        // Printing runs in the background and is not awaited, so a slow or failing
                        // print does not delay the end of the session.
                        Task.Run(() => PrintCompetitorResult(Race.Id, new int[0], Race.NumCompetitorResultsToPrint));
                    }

                    if (Race.NumResultsToPrint > 0)
                    {
                        Task.Run(() => PrintResult(Race.Id, Race.NumResultsToPrint, "SetSessionAsFinished"));
                    }
                }

                // The state change comes last, after the status and timer have been updated.
                SetSessionState(RaceState.Ended);
            }
        }

        /// <summary>
        /// Finds or creates the event competitor for a kart in one transaction under _lock. A
        /// championship for the kart's class is created as a dummy when the event lacks one.
        /// </summary>
        private EventCompetitor CreateCompetitorForKart(Kart kart)
        {
            using (_instrumentation.Instrument())
            {
                EventCompetitor competitor;
                lock (_lock)
                {
                    using (var tx = MainSession.BeginTransactionEx())
                    {
                        var champ = Event.Championships.FirstOrDefault(c => c.RaceClass.Id == kart.Class.Id);
                        if (champ == null)
                        {
                            champ = Championship.CreateDummy(MainSession.Get<RaceClass>(kart.Class.Id));
                            MainSession.Save(champ);
                            Event.AddChampionships(new[] {champ});
                        }

                        // An event competitor flagged as a kart with the same name is reused as
                        // is.
                        var ec = Event.EventCompetitors.FirstOrDefault(c =>
                            c.Competitor.IsKart.IsTrue() && c.Name == kart.Name);
                        
                        Competitor comp;
                        bool useNewKart;
                        if (ec != null)
                        {
                            comp = ec.Competitor;
                            useNewKart = false;
                        }
                        else
                        {
                            // Without an event competitor, a kart competitor with the same name in
                            // the championship is reused; only when neither exists is a new kart
                            // set up.
                            comp = champ.Competitors.FirstOrDefault(c => c.IsKart.IsTrue() && c.Name == kart.Name);
                            useNewKart = comp == null;
                        }

                        if (comp == null)
                        {
                            comp = new Competitor
                            {
                                Number = kart.Number,
                                Name = kart.Name,
                                Championship = champ,
                                RaceClass = champ.RaceClass,
                                IsKart = true
                            };
                        }
                        
                        // A new event competitor goes into the session's first group, or null when
                        // the session has no groups.
                        competitor = ec ?? Event.AddCompetitor(comp, Race.Groups.FirstOrDefault());

                        // Only a newly created kart competitor gets the kart's hire transponder
                        // and the kart itself.
                        if (useNewKart)
                        {
                            competitor.HireTransponder = kart.TransponderNumber;
                            competitor.Karts = new HashSet<Kart> {kart};
                        }

                        MainSession.SaveOrUpdate(comp);
                        tx.Commit();
                    }
                }

                return competitor;
            }
        }

        /// <summary>
        ///     Creates a competitor for tx map kart.
        /// </summary>
        /// <param name="kartNumber">The kart number.</param>
        /// <returns></returns>
        private EventCompetitor CreateCompetitorForTxMapKart(string kartNumber)
        {
            // Creates or reuses a kart competitor named after a mapped kart number, e.g. "12"
            // gives "Kart 12", in the event's first championship. If a transaction is already
            // active, no new one is opened and committing is left to its owner. Returns null when
            // the event has no championship.
            using (_instrumentation.Instrument())
            {
                EventCompetitor competitor = null;
                lock (_lock)
                {
                    using (var tx = MainSession.Transaction != null && MainSession.Transaction.IsActive
                        ? null
                        : MainSession.BeginTransactionEx())
                    {
                        // The event is loaded through MainSession.
                        var e = MainSession.Get<Event>(Event.Id);

                        var champ = e.Championships.FirstOrDefault();
                        if (champ != null)
                        {
                            var compName = "Kart " + kartNumber;
                            var comp = champ.Competitors.FirstOrDefault(c => c.IsKart.IsTrue() && c.Name == compName);
                            if (comp == null)
                            {
                                comp = new Competitor
                                {
                                    Name = compName,
                                    Championship = champ,
                                    RaceClass = champ.RaceClass,
                                    IsKart = true
                                };

                                champ.AddCompetitor(comp);
                            }
                            
                            // An existing event competitor for this kart competitor is reused, so
                            // repeated calls for the same number do not add it twice.
                            competitor = e.EventCompetitors.FirstOrDefault(x => x.Competitor == comp);
                            if (competitor == null)
                            {
                                var group = Race.Groups.FirstOrDefault();
                                competitor = e.AddCompetitor(comp, group);
                            }

                            // Kart links are cleared and only the number is kept, so the
                            // competitor is matched by kart number rather than by a kart record.
                            competitor.Karts = new HashSet<Kart>();
                            competitor.KartNumber = kartNumber;
                            MainSession.SaveOrUpdate(comp);
                        }

                        tx?.Commit();
                    }
                }

                return competitor;
            }
        }

        /// <summary>
        /// Grades a detection from the race state. A transponder that has not crossed the start
        /// loop since the race began running is graded by the previous state when it passes other
        /// loops.
        /// </summary>
        private PassingStatus GetPassingStatus(Loop loop, int transponderId, Kart kart, PassingSource source)
        {
            using (_instrumentation.Instrument())
            {
                var passingStatus = PassingStatus.Valid;
                if (Race == null || _ignoredTransponders.Contains(transponderId))
                {
                    // Without a session or for an ignored transponder, the passing is not
                    // recorded: NoRecordIgnored when no kart is known, NoRecordRace when one is.
                    return kart == null ? PassingStatus.NoRecordIgnored : PassingStatus.NoRecordRace;
                }

                var raceState = CurrentRaceState;

                // Start-loop passings always use the current state.
                if (!loop.IsStart && _previousState != RaceState.NotSet)
                {
                    if (!_runningCompetitors.Contains(transponderId))
                    {
                        raceState = _previousState;
                    }
                }

                // if this is a force lap, and we are ending the session, treat it as a valid lap to the chequered flag.
                if (source == PassingSource.RootUser || source == PassingSource.EventOk)
                {
                    // A forced lap while ended is graded as a chequered-flag lap, which goes to
                    // the default branch and is valid.
                    if (raceState == RaceState.Ended)
                    {
                        raceState = RaceState.ChequeredFlag;
                    }
                }
                
                switch (raceState)
                {
                    case RaceState.Formation:
                    case RaceState.FalseStart:
                    case RaceState.NotSet:
                        passingStatus = PassingStatus.NoRecordNotStarted;
                        break;
                    case RaceState.Ended:
                        // Arrive-and-drive events keep recording after the session has ended.
                        if (Race != null && Race.Event != null && Race.Event.IsArriveAndDriveEvent)
                        {
                            passingStatus = PassingStatus.Valid;
                        }
                        else
                        {
                            passingStatus = PassingStatus.NoRecordFinished;
                        }

                        break;
                    case RaceState.RedFlag:
                    case RaceState.RedFlagFalseStart:
                        // A transponder that already crossed once under this red flag, or that was
                        // not running, gets no record.
                        if (_competitorsSeenUnderRedFlag.Contains(transponderId) ||
                            !_runningCompetitors.Contains(transponderId))
                        {
                            // ignore any new transponders
                            passingStatus = PassingStatus.NoRecordRed;
                        }
                        else
                        {
                            // Remembering the transponder means only its first crossing under the
                            // red flag can be valid.
                            _competitorsSeenUnderRedFlag.Add(transponderId);

                            // in practice sessions a lap completed during a red flag period must not count
                            // (e.g. toward best lap), so it is set as 'no record red'.
                            if (Race?.SessionType is Practice)
                            {
                                passingStatus = PassingStatus.NoRecordRed;
                            }
                            else
                            {
                                // similar to an out/in lap. Record everything the first pass under Red flag.
                                passingStatus = PassingStatus.Valid;
                            }
                        }

                        break;
                    default:
                        // Positive transponders crossing the start loop in a running-type state
                        // join the running set, which the previous-state and red-flag checks rely
                        // on.
                        if (transponderId > 0 && loop.IsStart)
                        {
                            _runningCompetitors.Add(transponderId);
                        }

                        passingStatus = PassingStatus.Valid;
                        break;
                }

                return passingStatus;
            }
        }

        /// <summary>
        /// Builds the passing with the current yellow-flag state, adds it to the session and
        /// persists it together with any passings the session changed. With no session, it is kept
        /// in _tempPassings instead.
        /// </summary>
        private Passing CreatePassing(Loop loop, int passingNumber, int transponder, RawTimeStamp timestamp,
            DateTime time, short hits, double signal, PassingStatus status, Session race, RaceCompetitor competitor,
            PassingSource source, int displayTransponder, bool? lowBattery, bool? isResend, bool? isUtc, bool? timeSync, double noise)
        {
            using (_instrumentation.Instrument())
            {
                var passing = new Passing(loop, passingNumber, transponder, timestamp, time, hits, signal, race,
                    competitor,
                    lapNumber: null,
                    status: status,
                    source: source,
                    displayTransponder: displayTransponder,
                    lowBattery: lowBattery,
                    isResend: isResend,
                    isUtc: isUtc,
                    timeSync: timeSync,
                    yellowFlag: _yellowFlag)
                {
                    Noise = noise
                };

                // we add the passing to our session. Which will generate laps if needed
                List<Passing> passings;
                // Starts as an empty collection so the lap check below works when no session is
                // loaded.
                var newLaps = new Lap[0] as IReadOnlyCollection<Lap>;
                AuxInput auxInput = null;
                // For team entries, the current driver of the competitor is stamped on the
                // passing.
                if (competitor != null && _teamDrivers.TryGetValue(competitor.Id, out var driver))
                {
                    passing.Driver = driver;
                }

                if (Race != null)
                {
                    // The session matches photocells within the configured threshold and may
                    // change earlier passings, create laps and produce an aux input.
                    var (newPassings, _, newAuxInput, laps) = Race.AddPassing(passing, _settings.PhotocellMatchThreshold, _sessionTimingConfiguration.Value.ClockStartMode);
                    passings = newPassings.ToList();
                    newLaps = laps;
                    auxInput = newAuxInput;
                }
                else
                {
                    _tempPassings.Add(passing);
                    passings = new List<Passing> {passing};
                }

                // and persist (except our current passing - this happens after)
                UpdatePassings(modifiedPassings: passings.Where(p => !Equals(p, passing)), newPassings: new[] {passing}, null);

                // Aux-input and lap notifications are raised only when an event is loaded.
                if (Event != null)
                {
                    if (auxInput != null)
                    {
                        UpdateAuxInput(auxInput);
                        _auxInputModified.OnNext(auxInput);
                    }

                    if (newLaps.Any())
                    {
                        NotifyLapsChanged(newLaps);
                    }
                }
                return passing;
            }
        }

        /// <summary>
        ///     Sets the state of the session.
        /// </summary>
        private void SetSessionState(RaceState state)
        {
            // Setting the current state again returns at once, so listeners see no repeat
            // notification and the reset steps after this block are skipped.
            using (_instrumentation.Instrument())
            {
                if (state == CurrentRaceState)
                {
                    return;
                }

                // After a false start the previous state becomes NotSet, so GetPassingStatus stops
                // grading passings by the state before the false start.
                _previousState = state == RaceState.FalseStart ? RaceState.NotSet : CurrentRaceState;
                CurrentRaceState = state;

                LogSessionStateChanged(Race?.Id ?? 0, state);
                NotifyRaceState(state);

                switch (state)
                {
                    case RaceState.Formation:
                    case RaceState.FalseStart:
                        Race.ChangeStatus(RaceStatus.NotStarted);
                        // Formation and false start reset the status to not started and empty the
                        // running set, so every transponder has to cross the start loop again.
                        _runningCompetitors.Clear();
                        break;
                    case RaceState.Running:
                        // Entering Running also empties the set, so it holds only transponders
                        // that crossed the start loop since this start.
                        _runningCompetitors.Clear();
                        break;
                    case RaceState.RedFlag:
                    case RaceState.RedFlagFalseStart:
                        Race.ChangeStatus(RaceStatus.RedFlag);
                        break;
                }
            }

            // The all-finished flag is cleared on every real state change.
            _allFinished = false;

            // Any state other than chequered flag or ended clears the chequered-flag time, so
            // going back to Running after a chequered flag removes it.
            if (Race != null && state != RaceState.ChequeredFlag && state != RaceState.Ended)
            {
                Race.ChequeredFlagTimestamp = null;
            }
        }

        private void NotifyRaceState(RaceState state)
        {
            // Sends the session id (0 when none is loaded), the new state and the current
            // yellow-flag state.
            _raceStateChanged.OnNext(Tuple.Create(Race?.Id ?? 0, state, _yellowFlag));
        }

        #endregion Private Methods
    }
}
