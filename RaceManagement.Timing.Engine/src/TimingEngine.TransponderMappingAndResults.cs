/*
 * Binds a transponder to a race competitor, saves that binding and any kart-number-to-transponder
 * entry in one NHibernate transaction, and then reassigns the stored passings and recalculates the
 * published results. AddCompetitorMapping does the persistence, then calls UpdateMapping, which
 * hands the transponder to Race.UpdateMapping and then runs OnResultsChanged. OnResultsChanged
 * fills in each result row with driver name, unmapped flag, chequered flag, kart and
 * arrive-and-drive run end, then publishes it through NotifyResultChanged. The in-memory maps
 * _competitorTransponderMap, _transponderNumberMap and _transpondersByLongNumber are shared by
 * these methods and read or written under _lock. The lock is re-entrant for the same thread, so
 * the nested locks on this call path do not deadlock.
 */
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Reports;
using ObriNo.Reports.Model;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;

namespace RaceManagement.Timing.Engine
{
    public partial class TimingEngine : ITimingEngine, IDisposable
    {
        /// <summary>
        ///     Add entry to mapping between transponder Id and competitor
        /// </summary>
        private RaceCompetitor AddCompetitorMapping(RaceCompetitor raceCompetitor, int transponderId,
                                                    bool useForRestOfevent, Kart kart = null,
                                                    int? bookedSessionId = null)
        {
            // The instrumentation scope wraps the whole method, so it also covers the time spent
            // waiting for _lock and the passing remap done near the end.
            using (_instrumentation.Instrument())
            {
                // Everything runs under _lock so the transponder maps and Race cannot change
                // partway through, and UpdateMapping and OnResultsChanged take the same lock again
                // on this thread.
                lock (_lock)
                {
                    // A competitor whose run is already complete is replaced by a fresh
                    // RaceCompetitor for the same event competitor, so the new run starts with no
                    // old run start or laps. Its position is the current active count, e.g. 5
                    // active competitors gives position 5.
                    if (raceCompetitor.RunComplete.IsTrue())
                    {
                        // remove RunStartTimes/lap records
                        raceCompetitor = Race.AddCompetitor(raceCompetitor.EventCompetitor,
                                                            (short) Race.ActiveRaceCompetitors.Count, string.Empty,
                                                            Enumerable.Empty<string>(), raceCompetitor.Drivers);
                    }

                    // Save or update competitor

                    EventCompetitor eventCompetitor = raceCompetitor.EventCompetitor;
                    eventCompetitor.IsRacing = true;

                    // Entities already held by the session may have been loaded read-only;
                    // switching that off lets the changes below be flushed. The Contains check
                    // limits this to entities the session actually holds.
                    if (MainSession.Contains(raceCompetitor))
                    {
                        _logger.InfoFormat("Setting RaceCompetitor {0} to non-readonly", raceCompetitor.Id);
                        MainSession.SetReadOnly(raceCompetitor, false);
                    }

                    if (MainSession.Contains(eventCompetitor))
                    {
                        _logger.InfoFormat("Setting EventCompetitor {0} to non-readonly", eventCompetitor.Id);
                        MainSession.SetReadOnly(eventCompetitor, false);
                    }

                    // Set duration and mark session booking as used
                    if (bookedSessionId is not null && eventCompetitor.Booking is not null)
                    {
                        BookedSession bookedSession =
                            eventCompetitor.Booking.Sessions.FirstOrDefault(b => b.Id == bookedSessionId);

                        if (bookedSession is not null)
                        {
                            raceCompetitor.BookedDuration = bookedSession.Duration;
                            bookedSession.Started = true;
                        }
                    }

                    // Arrive-and-drive fallback when no booking supplied a duration: the engine's
                    // Duration wins over the event default, e.g. Duration null and default 10
                    // minutes gives 10 minutes. If both are null, BookedDuration stays null.
                    if (raceCompetitor.BookedDuration is null && Event.IsArriveAndDriveEvent)
                    {
                        if (Event.DefaultRunDuration is not null || Duration is not null)
                        {
                            raceCompetitor.BookedDuration = Duration ?? Event.DefaultRunDuration;
                        }
                    }

                    // Update transponder as map mode might change with new session settings
                    transponderId = GetTransponderId(transponderId);

                    bool useTxMap = UseTransponderMap(Race);
                    bool useTempTxp = false;
                    bool assignKart = false;
                    // The transaction is named after this method through reflection. The
                    // persistence steps up to Commit run inside it.
                    using (ITransaction locationInTransaction =
                           MainSession.BeginTransactionEx(MethodBase.GetCurrentMethod().Name))
                    {
                        // This is a reverse lookup by value. FirstOrDefault yields 0 when the
                        // competitor has no key, so only a real mapping is removed, and the
                        // competitor ends up with just the transponder set further down.
                        int otherCompetitorId =
                            _competitorTransponderMap.Where(x => x.Value == raceCompetitor)
                                                     .Select(x => x.Key)
                                                     .FirstOrDefault();

                        if (otherCompetitorId > 0)
                        {
                            // competitor already in mapping - remove
                            _competitorTransponderMap.Remove(otherCompetitorId);
                            _logger.InfoFormat("Removed existing mapping for RaceCompetitor {0} (tx {1}).",
                                               raceCompetitor.Id, otherCompetitorId);
                        }

                        // When no transponder was given, the competitor's own transponder number
                        // is tried first, then the kart-number map when that map is in use.
                        if (transponderId == 0)
                        {
                            transponderId = GetTransponderId(raceCompetitor.TransponderNumber);

                            if (transponderId == 0 && useTxMap && !string.IsNullOrWhiteSpace(raceCompetitor.KartNumber))
                            {
                                transponderId = GetTransponderFromTxMap(raceCompetitor.KartNumber);
                            }
                        }

                        // A kart is only looked up from the transponder when the caller passed
                        // none and karts are loaded.
                        if (kart is null && _karts.Any())
                        {
                            int transponderLong = GetTransponderLongNumber(transponderId);
                            kart = GetKartForTransponder(transponderId, transponderLong);
                        }

                        // This branch applies when the transponder is listed in the kart-number
                        // map: the kart number comes from the map and the competitor is flagged as
                        // using a temporary transponder.
                        if (useTxMap && _transponderNumberMap.TryGetValue(transponderId, out string txMapKartNum))
                        {
                            // When the competitor record stands for a kart and its number differs
                            // from the mapped kart, the competitor is switched to the mapped
                            // kart's competitor. Every other kart competitor in the race with a
                            // different NumberAndName is then marked Removed.
                            if (eventCompetitor.Competitor.IsKart.IsTrue() && eventCompetitor.KartNumber != txMapKartNum)
                            {
                                // CompetitorId represents kart - use competitor representing mapped kart
                                eventCompetitor = CreateCompetitorForTxMapKart(txMapKartNum);
                                raceCompetitor.EventCompetitor = eventCompetitor;

                                // remove other kart competitor from session (represents wrong tx)
                                foreach (RaceCompetitor kartCompToDelete in Race
                                                                            .RaceCompetitors
                                                                            .Where(r =>
                                                                                       r.EventCompetitor.Competitor
                                                                                           .IsKart.IsTrue() &&
                                                                                       r.NumberAndName !=
                                                                                       raceCompetitor.NumberAndName).ToList())
                                {
                                    _logger.Info($"TimingEngine: Removing competitor {kartCompToDelete.NumberAndName} from session {Race.Id} [{Race.Name}]");
                                    kartCompToDelete.Removed = true;
                                }
                            }

                            // useTempTxp later causes a KartAssignmentChangedMessage with UseTxMap
                            // set.
                            useTempTxp = true;
                            raceCompetitor.SetKartNumber(txMapKartNum, useForRestOfevent);
                            raceCompetitor.StoreKartNumber();
                        }
                        else
                        {
                            // A temporary transponder is kept only for a one-off mapping to a
                            // nonzero transponder other than the competitor's own. E.g. own 1234,
                            // given 5678 and not for the rest of the event gives 5678; given 1234
                            // gives null; for the rest of the event gives null and HireTransponder
                            // becomes 5678.
                            raceCompetitor.TempTransponder = !useForRestOfevent && transponderId != 0 &&
                                                             transponderId != eventCompetitor.TransponderNumber
                                                                 ? transponderId
                                                                 : null;
                            if (useForRestOfevent)
                            {
                                eventCompetitor.HireTransponder = transponderId;
                                eventCompetitor.IsRacing = true;
                            }
                        }

                        // Both entities are saved before the kart assignment and the map changes
                        // below, inside the same transaction.
                        MainSession.SaveOrUpdate(eventCompetitor);
                        MainSession.SaveOrUpdate(raceCompetitor);

                        _logger.InfoFormat("Saving RaceCompetitor {0} {1} [id: {2}] txp {3}", eventCompetitor.Number,
                                           eventCompetitor.Name, eventCompetitor.Id, transponderId);

                        // Subscribers get the event id, the possibly replaced event competitor and
                        // the number display mode.
                        _eventCompetitorChanged.OnNext(Tuple.Create(Race.Event.Id, eventCompetitor,
                                                                    Race.Event.NumberDisplayMode));

                        // assignKart records that a kart was assigned so a kart-assignment message
                        // is sent after commit.
                        if (kart is not null)
                        {
                            assignKart = true;
                            bool success = Race.AssignKart(raceCompetitor, kart);
                            _kartAssigned.OnNext(Tuple.Create(Race, raceCompetitor, kart, success));
                        }

                        // Remove any existing mapping to this transponder
                        if (_competitorTransponderMap.TryGetValue(transponderId, out RaceCompetitor otherComp))
                        {
                            // An earlier holder of this transponder with no EventCompetitor is
                            // removed from the race and saved. Any other earlier holder is only
                            // logged and then replaced by the write below.
                            if (otherComp.EventCompetitor is null)
                            {
                                // this competitor is a temp competitor created when unmatched passing was detected, but an assignment
                                // was made before the temp competitor was added to the session and saved.
                                // Remove old comp from session before the new comp is saved so it doesn't throw an error due to not having any Session
                                MainSession.SetReadOnly(otherComp, false);
                                Race.RemoveCompetitor(otherComp);
                                MainSession.SaveOrUpdate(otherComp);
                            }
                            else
                            {
                                _logger.WarnFormat(
                                                   "Existing mapping found for transponder {0}, competitor {1} [{2}]. This will be overridden",
                                                   transponderId, otherComp.Id, otherComp.NumberAndName);
                            }
                        }

                        // This is the entry that makes later passings from this transponder
                        // resolve to this competitor.
                        _competitorTransponderMap[transponderId] = raceCompetitor;

                        bool txMapChanged = false;
                        string kartNumber = null;
                        // The persisted kart-number map is only maintained when no kart object is
                        // known but the competitor has a kart number.
                        if (kart is null && useTxMap && !string.IsNullOrWhiteSpace(raceCompetitor.KartNumber))
                        {
                            kartNumber = (raceCompetitor.KartNumber ?? "").Trim();

                            // The TransponderMap row is keyed by kart number. It is created when
                            // missing or repointed otherwise, and only when
                            // UpdateTransponderNumberMap reports a change.
                            if (UpdateTransponderNumberMap(kartNumber, transponderId))
                            {
                                // Update tx number map
                                TransponderMap txMap = MainSession.Get<TransponderMap>(kartNumber);
                                if (txMap is null)
                                {
                                    txMap = new TransponderMap {
                                        KartNumber = kartNumber,
                                        TransponderId = transponderId
                                    };

                                    MainSession.Save(txMap);
                                }
                                else
                                {
                                    txMap.TransponderId = transponderId;
                                }

                                txMapChanged = true;
                            }

                            // Remove any other kart number this transponder might be assigned to
                            foreach (TransponderMap otherMap in MainSession
                                                               .QueryOver<TransponderMap>()
                                                               .Where(x => x.TransponderId == transponderId &&
                                                                           x.KartNumber != kartNumber).List())
                            {
                                otherMap.TransponderId = 0;
                            }
                        }

                        // Everything after this point runs only once the commit succeeds. If the
                        // commit throws, no passings are remapped and no messages are sent.
                        locationInTransaction.Commit();

                        // UpdateMapping is given the long number, so the race can match passings
                        // by either id or long number.
                        int transponderNumber = GetTransponderLongNumber(transponderId);
                        IReadOnlyCollection<Passing> passings = UpdateMapping(raceCompetitor, transponderNumber);

                        // set run start time if from AaD session
                        if (Event.IsArriveAndDriveEvent)
                        {
                            // Arrive-and-drive run start comes from the end passing of the
                            // earliest complete valid lap.
                            OffsetPassing firstLapEndPassing = Race.GetLapsForCompetitor(raceCompetitor)
                                                                   .Where(l => l.Status == LapStatus.Valid && l.IsComplete)
                                                                   .OrderBy(l => l.LatestSfTimestamp)
                                                                   .Select(l => l.EndPassing)
                                                                   .FirstOrDefault();
                            Passing firstPassing = passings.OrderBy(p => p.RawTimestamp).FirstOrDefault();

                            if (firstLapEndPassing is not null)
                            {
                                if (firstLapEndPassing.Time.HasValue)
                                {
                                    // The run start is set when none exists yet, when no unmapped
                                    // passings came back, or when that lap end is earlier than the
                                    // earliest returned passing. The kart number comes from the
                                    // kart object, otherwise from the map.
                                    if (!raceCompetitor.RunStartTime.HasValue ||
                                        firstPassing is null ||
                                        firstLapEndPassing.PrimaryRawTimestamp.Item1 < firstPassing.RawTimestamp)
                                    {
                                        raceCompetitor.SetRunStartTime(firstLapEndPassing.Time.Value,
                                                                       kart?.Number ?? kartNumber);
                                    }
                                }
                            }
                        }

                        // A map-change message is sent only when the persisted kart map actually
                        // changed.
                        if (txMapChanged && kartNumber is not null)
                        {
                            _messenger.Send(new TransponderMapChanged(kartNumber, transponderId));
                        }

                        // Listeners hear about a map-based kart or an assigned kart for this one
                        // competitor in its session.
                        if (useTempTxp || assignKart)
                        {
                            _messenger.Send(new KartAssignmentChangedMessage {
                                SessionId = raceCompetitor.Session.Id,
                                UseTxMap = useTempTxp,
                                RaceCompetitorIds = new[] {raceCompetitor.Id}
                            });
                        }

                        UpdateCompetitor(raceCompetitor);

                        return raceCompetitor;
                    }
                }
            }
        }

        /// <summary>
        /// This is a reverse lookup over the kart-number map, ignoring case, so "12a" matches
        /// "12A". It returns 0 when no kart number matches.
        /// </summary>
        private int GetTransponderFromTxMap(string kartNumber)
        {
            return _transponderNumberMap.Where(x => string.Equals(x.Value, kartNumber, StringComparison.OrdinalIgnoreCase))
                                       .Select(x => x.Key)
                                       .FirstOrDefault();
        }

        /// <summary>
        /// Returns the long-number key of the transponder whose Id equals the argument, and
        /// otherwise the argument itself through the appended fallback. E.g. id 42 stored under key
        /// 1234567 gives 1234567; unknown 99 gives 99; 0 gives 0.
        /// </summary>
        private int GetTransponderLongNumber(int transponderId)
        {
            using (_instrumentation.Instrument())
            {
                if (transponderId == 0)
                {
                    return 0;
                }

                return _transpondersByLongNumber.Where(x => x.Value.Id == transponderId)
                                                .Select(x => x.Key)
                                                .Concat(new[] {transponderId}).First();
            }
        }

        /// <summary>
        ///     Update transponder mapping, return unmapped passings
        /// </summary>
        private IReadOnlyCollection<Passing> UpdateMapping(RaceCompetitor raceCompetitor, int transponderNumber)
        {
            // Stays empty when there is no Race, so callers always get a collection.
            IReadOnlyCollection<Passing> unmappedPassings = Array.Empty<Passing>();

            _logger.Info($"Updating passings for race competitor {raceCompetitor.Id} [{raceCompetitor.NumberAndName}] to tx {transponderNumber}");

            using (_instrumentation.Instrument())
            {
                lock (_lock)
                {
                    if (Race is not null)
                    {
                        // A known transponder is matched by either Id or LongNumber. If neither
                        // matches, a new Transponder is built with both set to the given number.
                        Transponder newTransponder = _transpondersByLongNumber.Values
                                                                              .FirstOrDefault(t =>
                                                                                                  t.Id ==
                                                                                                  transponderNumber ||
                                                                                                  t.LongNumber ==
                                                                                                  transponderNumber) ??
                                                     new Transponder(transponderNumber, transponderNumber);

                        (IEnumerable<Passing> unmapped, _, IReadOnlyCollection<Lap> removedLaps) =
                            Race.UpdateMapping(raceCompetitor, newTransponder);

                        // The passings now left unmapped are pushed through UpdatePassings, and
                        // the laps removed from the competitor are reported.
                        UpdatePassings(unmapped, null, null);
                        NotifyLapsChanged(removedLaps);
                        unmappedPassings = unmapped.ToList();
                    }
                }

                // Results are recalculated even when Race is null; OnResultsChanged then returns
                // without publishing.
                OnResultsChanged();
            }

            return unmappedPassings;
        }

        private void OnResultsChanged()
        {
            using (_instrumentation.Instrument())
            {
                lock (_lock)
                {
                    try
                    {
                        // With no Race or no result, nothing is published and LatestResult keeps
                        // its previous value.
                        CurrentResult? currentResult = Race?.GetCurrentResult();
                        if (currentResult is null)
                        {
                            return;
                        }

                        // The session timer gets the raw result before the rows are modified
                        // below.
                        _sessionTimer.SetCurrentResult(currentResult, CurrentRaceState);

                        // If in a race ensure chequered flag time is correct
                        if (Race is not null && Race.SessionType.IsRace &&
                            Race.ChequeredFlagTimestamp.HasValue)
                        {
                            CompetitorInfo winner =
                                currentResult.Value.Result.FirstOrDefault(r =>
                                                                              r is not null && r.Position == 1);

                            if (winner is not null && Race.ChequeredFlagTimestamp > winner.LastLapTimestamp)
                            {
                                Race.ChequeredFlagTimestamp = winner.LastLapTimestamp;
                                SetEndTrackTemp(Race);
                                UpdateSession(Race);
                            }
                        }

                        foreach (CompetitorInfo row in currentResult.Value.Result)
                        {
                            if (row is null)
                            {
                                continue;
                            }

                            // A stored team driver name overrides the row's driver name.
                            if (row.Competitor is not null && _teamDrivers.TryGetValue(row.Competitor.Id, out string driverName))
                            {
                                row.DriverName = driverName;
                            }

                            // A row counts as unmapped when it is flagged as an unmatched
                            // transponder or its competitor is not a value in the transponder map.
                            row.UnmappedTx = row.IsUnmatchedTx ||
                                             !_competitorTransponderMap.Any(m => m.Value == row.Competitor);

                            // A row has taken the flag when its run is complete, or when the race
                            // is at chequered flag or ended and either everyone has finished or
                            // the row's last lap is at or after the flag time.
                            bool raceFinished = CurrentRaceState == RaceState.ChequeredFlag ||
                                                CurrentRaceState == RaceState.Ended;
                            bool chequeredFlagTimePassed = Race.ChequeredFlagTimestamp.HasValue &&
                                                           row.LastLapTimestamp >= Race.ChequeredFlagTimestamp.Value;
                            row.TakenChequeredFlag = row.RunComplete ||
                                                     raceFinished && (_allFinished || chequeredFlagTimePassed);

                            // Rows without a competitor come from unmatched transponders; their
                            // kart is found from the transponder.
                            if (row.Competitor is null)
                            {
                                int transponderLong = GetTransponderLongNumber(row.Transponder);
                                Kart kart = GetKartForTransponder(transponderLong, row.Transponder);

                                if (kart is not null)
                                {
                                    row.Karts = new[] {Tuple.Create(kart.Id, kart.Number, kart.Name)};
                                }
                            }

                            // When numbers are shown as kart numbers, a blank kart number is
                            // filled from the row's karts or the kart map.
                            if (string.IsNullOrWhiteSpace(row.KartNumber) && Event is not null &&
                                Event.NumberDisplayMode == NumberDisplayMode.KartNumber)
                            {
                                row.KartNumber = GetKartNumber(row);
                            }

                            bool endRun = false;

                            if (Event is not null && Event.IsArriveAndDriveEvent)
                            {
                                // Check to see if the running competitor has ran longer than the external booking
                                if (row.Competitor?.BookedDuration is not null)
                                {
                                    // A run can only end once the row has been seen and it has a
                                    // booked duration; IsRunComplete decides from start time, race
                                    // time, best lap and laps.
                                    endRun = row.Seen && IsRunComplete(row.Competitor, row.RunStartTimestamp,
                                                                       row.RaceTime, row.BestLaptime, row.AdjustedLaps);

                                    lock (_lock)
                                    {
                                        // Checking RunComplete first means EndRun runs only once,
                                        // because EndRun sets that flag and later recalculations
                                        // skip the row. The print delay is 1 second when all have
                                        // finished, otherwise 15 seconds.
                                        if (endRun && !row.Competitor.RunComplete.IsTrue() && MainSession is not null)
                                        {
                                            // Printing happens only when runs share one session
                                            // and the event auto-prints lap times.
                                            bool print = !Event.RunSeparateSessions.IsTrue() && Event.AutoPrintLaptimes;
                                            EndRun(row.Competitor, print, _allFinished ? 1 : 15);
                                        }
                                    }
                                }
                            }

                            // Outside arrive-and-drive events, every row is flagged once the race
                            // state is Ended.
                            row.TakenChequeredFlag = row.TakenChequeredFlag || endRun || !Race.Event.IsArriveAndDriveEvent &&
                                                     CurrentRaceState == RaceState.Ended;
                        }

                        // LatestResult is replaced only after every row has been filled in, so
                        // subscribers never see a half-updated result.
                        LatestResult = currentResult;

                        NotifyResultChanged();
                    }
                    catch (Exception ex)
                    {
                        // Any error is logged as a warning; LatestResult keeps its previous value
                        // and nothing is published.
                        _logger.Warn("OnResultChanged - error recalculating result", ex);
                    }
                }
            }
        }

        private void NotifyResultChanged()
        {
            if (!LatestResult.HasValue)
            {
                return;
            }

            // While Running with nobody running yet and a known previous state, the previous state
            // is reported, e.g. Formation then Running with zero running competitors reports
            // Formation.
            RaceState previous = CurrentRaceState == RaceState.Running &&
                                 _previousState != RaceState.NotSet &&
                                 _runningCompetitors.Count == 0
                                     ? _previousState
                                     : CurrentRaceState;

            // The karts flag is true only in Formation when some row has a kart or a kart number.
            bool karts = previous == RaceState.Formation &&
                         LatestResult.Value.Result.Any(x => x is not null && (x.Karts.Any() || !string.IsNullOrWhiteSpace(x.KartNumber)));

            _resultsChanged.OnNext(new ResultChangeArgs(LatestResult.Value, previous, karts));
        }

        private void EndRun(RaceCompetitor raceCompetitor, bool printCompetitorResult, int printDelay)
        {
            using (_instrumentation.Instrument())
            {
                ITransaction locationInTransaction = null;
                try
                {
                    // When a transaction is already active, none is started here; the update then
                    // commits with the outer transaction, and Commit and Dispose are skipped
                    // through the null checks.
                    locationInTransaction =
                        MainSession.Transaction is not null && MainSession.Transaction.IsActive
                            ? null
                            : MainSession.BeginTransactionEx(MethodBase.GetCurrentMethod().Name);

                    raceCompetitor.RunComplete = true;
                    MainSession.Update(raceCompetitor);
                    locationInTransaction?.Commit();
                }
                catch (Exception ex)
                {
                    // A failed update is only logged, and the result print below still goes ahead.
                    _logger.Error("Unable to update mark race competitor as run complete", ex);
                }
                finally
                {
                    locationInTransaction?.Dispose();
                }

                if (printCompetitorResult)
                {
                    // Race and competitor are captured now, so the delayed print uses the session
                    // that was current at run end even if Race changes.
                    RaceCompetitor comp = raceCompetitor;
                    Session race = Race;

                    // The print fires once after the delay on _scheduler and is skipped if the
                    // engine has been disposed by then.
                    Observable.Return(new Unit())
                              .Delay(TimeSpan.FromSeconds(printDelay))
                              .Where(x => !_disposed)
                              .ObserveOn(_scheduler)
                              .Subscribe(val => { PrintRunResult(race.Id, comp); });
                }
            }
        }

        /// <summary>
        ///     Attempt to get a non-empty kart number for the given competitor info
        /// </summary>
        /// <param name="competitorInfo"></param>
        /// <returns></returns>
        private string GetKartNumber(CompetitorInfo competitorInfo)
        {
            // Item2 is the kart number, matching the tuples built as (Id, Number, Name).
            if (competitorInfo is not null && competitorInfo.Karts.Any())
            {
                return competitorInfo.Karts.First().Item2;
            }

            // When a kart map exists, the mapped kart number is used. Without a mapping the result
            // is "-" for manual kart assignment, otherwise empty.
            if (_transponderNumberMap.Any())
            {
                return _transponderNumberMap.TryGetValue(competitorInfo.Transponder, out string txMapKart)
                           ? txMapKart
                           : Event is not null && Event.KartAssignmentType == KartAssignmentType.Manual
                               ? "-"
                               : string.Empty;
            }

            return string.Empty;
        }
    }
}
