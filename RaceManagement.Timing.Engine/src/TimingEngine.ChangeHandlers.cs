/*
 * Keeps the timing engine's in-memory transponder and competitor maps, and its loaded Race and
 * Event entities, in step with outside changes to transponders, transponder-to-kart assignments,
 * events, sessions and grids. Handlers that touch the shared maps or MainSession do so under
 * _lock. OnGridChanged does its database work and commit inside the lock, then unassigns karts,
 * assigns karts from the map and raises OnResultsChanged after the lock is released. The file also
 * stores the current session id in a single database row, starts the race from its first passing
 * and ends a full-course yellow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Linq;

using Newtonsoft.Json;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Criterion;

using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;


using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Extensions;

namespace RaceManagement.Timing.Engine
{
    public partial class TimingEngine : ITimingEngine, IDisposable
    {
        public void OnTransponderChanged(Transponder transponder)
        {
            lock (_lock)
            {
                // remove any transponder that maps to the same long number as this one
                var matchingTransponders = _transpondersByLongNumber.Where(x => x.Value.LongNumber == transponder.LongNumber).ToList();
                // The matches are copied to a list first, because removing from the dictionary
                // while the Where query is still enumerating it would throw.
                foreach (var kv in matchingTransponders)
                    _transpondersByLongNumber.Remove(kv.Key);

                // add 
                _transpondersByLongNumber[transponder.LongNumber] = transponder;

                // If there are any competitors in the latest grid for this event via a tx-map kart number assignment, use any competitor with
                // this transponder via TransponderMap assignment as well.

                if (LatestResult.HasValue)
                {
                    var result = LatestResult.Value;
                    // KartAssignmentType is compared as an int, matching how
                    // OriginalKartAssignmentType is stored on result rows; without any such row,
                    // no competitor mapping is re-added.
                    if (result.Result.Any(x => x.OriginalKartAssignmentType == ((int)KartAssignmentType.TransponderMapAssignment)))
                    {
                        RaceCompetitor rc;
                        // _competitorTransponderMap is keyed by transponder Id, so only a
                        // competitor already linked to this transponder is mapped again.
                        if (_competitorTransponderMap.TryGetValue(transponder.Id, out rc))
                            AddCompetitorMapping(rc, transponder.Id, true);
                    }
                }
            }
        }

        /// <summary>
        /// Only acts when the map actually changed, the transponder Id is positive and a race is
        /// loaded; an Id of zero or less only clears the kart number's old entries.
        /// </summary>
        private void OnTransponderMapUpdated(string kartNumber, int transponderId)
        {
            // If assigning a kart number for which there is already an existing RaceCompetitor with that number, we need to
            // do so early so that OverwriteKartMap can be done before EndSession().

            // update our transponder -> kart map
            if (UpdateTransponderNumberMap(kartNumber, transponderId) && transponderId > 0 && Race != null)
            {
                // OrderBy puts false before true, so a competitor that is not a kart competitor is
                // chosen ahead of a kart competitor with the same number.
                var rc = Race.ActiveRaceCompetitors
                            .Where(x => x.KartNumber == kartNumber)
                            .OrderBy(x => x.IsKartCompetitor)
                            .FirstOrDefault();
                    
                EventCompetitor eventCompetitor = null;

                if (rc == null)
                {
                    // There will be no RaceCompetitor with mapping, but there might be recorded laps for the transponder, which
                    // will be used as the laps for the newly created RaceCompetitor.

                    // If there are unmatched laps for this transponder, create a new RaceCompetitor for the EventCompetitor


                    int txLongNumber = GetTransponderLongNumber(transponderId);
                    // A new competitor is created only when the transponder already has unmatched
                    // laps, kart passings included; otherwise eventCompetitor stays null and no
                    // mapping is added.
                    if (Race.GetUnmatchedLapsForTransponder(txLongNumber, includeKartPassings: true).Any())
                        eventCompetitor = CreateCompetitorForTxMapKart(kartNumber);
                }
                else
                {
                    eventCompetitor = rc.EventCompetitor;
                }

                // The third argument comes from the event's RetainKartAcrossSessions setting,
                // unlike OnTransponderChanged, which passes true.
                if (eventCompetitor != null)             
                    AddCompetitorMapping(eventCompetitor.Id, transponderId, Event.RetainKartAcrossSessions);                
            }
        }

        // Returns true if the transponder map was updated
        private bool UpdateTransponderNumberMap(string kartNumber, int transponderId)
        {
            // If any transponderNumberMap entries exist for this kartNumber, remove them
            bool updated = false;

            // A kart number may sit under several transponder Ids, so every key holding it is
            // collected and removed.
            var itemsWithKartNumber = _transponderNumberMap.Where(x => x.Value == kartNumber).Select(x => x.Key).ToList();
            foreach (var key in itemsWithKartNumber)
            {
                _transponderNumberMap.Remove(key);
                updated = true;
            }

            // Apply the new assignment
            if (transponderId > 0)
            {
                // Example: with map {5:"12"}, ("7", 5) finds "12" under 5 and overwrites it with
                // "7", returning true. ("12", 5) first removes 5, then re-adds it, also returning
                // true. ("12", 0) only removes the entry and returns true.
                if (!_transponderNumberMap.TryGetValue(transponderId, out string currentKartNumber) || currentKartNumber != kartNumber)
                {
                    _transponderNumberMap[transponderId] = kartNumber;
                    updated = true;
                }
            }

            return updated;
        }

        /// <summary>
        /// Upserts the one TimingCurrentSession row with Id 1 in its own stateless session and
        /// transaction; a null race stores a null session id. Failures are logged as warnings and
        /// not rethrown, so the caller carries on.
        /// </summary>
        private void RecordCurrentSession(Session race)
        {
            try
            {
                using (var sc = _serviceLocator.CreateResolutionContext())
                using (var nhSession = sc.Resolve<IStatelessSession>())
                using (var tx = nhSession.BeginTransactionEx())
                {
                    // Get returns null when the row does not exist yet. A stateless session tracks
                    // no changes, so the row needs an explicit Insert or Update.
                    var row = nhSession.Get<TimingCurrentSession>(1);
                    bool isNew = row == null;
                    if (row == null)
                        row = new TimingCurrentSession() { Id = 1 };

                    row.CurrentSessionId = race == null ? (int?)null : race.Id;
                    row.LastUpdate = _systemTime.UtcNow;

                    if (isNew)
                        nhSession.Insert(row);
                    else
                        nhSession.Update(row);

                    tx.Commit();
                    _logger.Info("Current timing session set to " + row.CurrentSessionId);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Error saving current timing session", ex);
            }
        }

        /// <summary>
        /// Ignores change notices for any event other than the current one, and does nothing when
        /// no race is loaded.
        /// </summary>
        private void OnEventChanged(int eventId)
        {
            using (_instrumentation.Instrument("OnEventChanged"))
            {
                try
                {
                    if (Event == null || Race == null || Event.Id != eventId)
                        return;

                    _logger.InfoFormat("Handling EventChanged for EventId {0}", eventId);

                    lock (_lock)
                    {
                        using (var tx = MainSession.BeginTransactionEx())
                        {
                            // Refresh overwrites the in-memory Event with the database state, so
                            // it runs under _lock to keep other handlers from reading it
                            // half-updated.
                            MainSession.Refresh(Race.Event, LockMode.Read); // autoloads SignalLampsConnection via on-demand property
                            tx.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Error handling EventChanhed", ex);
                }
            }
        }

        private void OnSessionChanged(int sessionId)
        {
            using (_instrumentation.Instrument("OnSessionChanged"))
            {
                // Only the currently loaded race is refreshed; notices for other sessions are
                // dropped.
                if (Race == null || Race.Id != sessionId)
                    return;

                _logger.InfoFormat("Handling SessionChanged for SessionId {0}", sessionId);

                try
                {
                    lock (_lock)
                    {
                        // The session type is captured before the refresh so that a change of type
                        // can be detected afterwards and results recalculated.
                        int prevSessionTypeId = Race.SessionType.Id;
                        MainSession.Refresh(Race, LockMode.Read); // autoloads SignalLampsConnection via on-demand property

                        PublishLiveResults = Race.PublishLiveResults;

                        if (Race.SessionType.Id != prevSessionTypeId)
                            OnResultsChanged();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Error handling EventChanged", ex);
                }
            }
        }

        private void OnGridChanged(int sessionId)
        {
            if (Race == null || Race.Id != sessionId)
                return;

            using (_instrumentation.Instrument("OnGridChanged"))
            {
                _logger.InfoFormat("Handling SessionGidChanged for SessionId {0}", sessionId);

                var competitorsFromTxMap = new List<RaceCompetitor>();
                var insertedRemovedRaceCompetitors = new List<RaceCompetitor>();

                lock (_lock)
                {
                    // load speculatively in another session to avoid locking issues

                    IList<RaceCompetitor> competitors;

                    // The grid is read in a separate read-only session, with EventCompetitor
                    // fetched eagerly.
                    using (var sc = _serviceLocator.CreateResolutionContext())
                    using (var nhSession = sc.Resolve<IReadOnlySession>())
                    {
                        competitors = nhSession.QueryOver<RaceCompetitor>()
                            .Fetch(x=>x.EventCompetitor).Eager
                            .Where(rc => rc.Session.Id == sessionId)
                            .List();

                        // Calling Any on Karts forces the lazy collection to load while the
                        // read-only session is still open.
                        foreach (var c in competitors)
                        {
                            var karts = c.Karts.Any();
                        }
                    }

                    using (var tx = MainSession.BeginTransactionEx())
                    {
                        // Single throws if two competitors in Race.RaceCompetitors share an
                        // EventCompetitorId, so each id must appear at most once.
                        var existingByEventCompetitorId = Race.RaceCompetitors.ToLookup(c => c.EventCompetitorId)
                                                                              .ToDictionary(g => g.Key, g => g.Single());

                        foreach (var rc in competitors)
                        {
                            RaceCompetitor existingRaceCompetitor;

                            // A competitor new to the race is loaded again by Id through
                            // MainSession, so the entity added to Race belongs to MainSession and
                            // not to the disposed read-only session.
                            if (!existingByEventCompetitorId.TryGetValue(rc.EventCompetitorId, out existingRaceCompetitor))
                            {
                                existingRaceCompetitor = MainSession.QueryOver<RaceCompetitor>()
                                                     .Fetch(x => x.EventCompetitor).Eager
                                                     .Where(rc1 => rc1.Id == rc.Id)
                                                     .SingleOrDefault();

                                // preload the collection within the MainSession
                                var preload = existingRaceCompetitor.Karts.Any();

                                Race.RaceCompetitors.Add(existingRaceCompetitor);

                                // A new competitor is queued for kart assignment from the map only
                                // if it is not removed, or is a kart competitor, and its number is
                                // neither blank nor "??".
                                if (UseTransponderMap(Race))
                                {
                                    if (!existingRaceCompetitor.Removed || existingRaceCompetitor.IsKartCompetitor)
                                    {
                                        var kartNumber = existingRaceCompetitor.CompetitorNumber;
                                        if (!String.IsNullOrWhiteSpace(kartNumber) && kartNumber != "??")
                                            competitorsFromTxMap.Add(existingRaceCompetitor);
                                    }
                                }
                            }

                            if (existingRaceCompetitor != null)
                            {
                                existingRaceCompetitor.GridPosition = rc.GridPosition;

                                // markRemoved is true only on a change from not removed to
                                // removed; a competitor that was already removed is not processed
                                // again.
                                var markRemoved = !existingRaceCompetitor.Removed && rc.Removed;
                                existingRaceCompetitor.Removed = rc.Removed;

                                if (markRemoved)
                                {
                                    insertedRemovedRaceCompetitors.Add(existingRaceCompetitor);

                                    // remove any mapping from this removed competitor
                                    foreach (var kv in _competitorTransponderMap
                                                       .Where(kv => kv.Value.EventCompetitorId == existingRaceCompetitor.EventCompetitorId)
                                                       .Select(kv => kv.Key)
                                                       .ToList())
                                    {
                                        _competitorTransponderMap.Remove(kv);
                                    }
                                }
                            }
                        }

                        if (Event.KartAssignmentType == KartAssignmentType.TransponderMapAssignment)
                        {
                            var unassignedCompetitorMap = _unassignedCompetitors.ToLookup(rc => rc.EventCompetitorId)
                                                                                .ToDictionary(g => g.Key, g => g.Single());

                            RaceCompetitor remainingUnassignedCompetitors = null;

                            // The Where and Select share the variable set by TryGetValue. This
                            // works because LINQ runs both steps on one element before moving to
                            // the next. The result is the existing unassigned entries for
                            // competitors still in the grid, filtered and ordered by their own
                            // Removed and GridPosition.
                            var unassigned = competitors
                                                    .Where(rc => unassignedCompetitorMap.TryGetValue(rc.EventCompetitorId, out remainingUnassignedCompetitors))
                                                    .Select(rc => remainingUnassignedCompetitors)
                                                    .Where(rc => !rc.Removed)
                                                    .OrderBy(rc => rc.GridPosition);

                            RebuildUnassignedCompetitors(unassigned);
                        }

                        tx.Commit();
                    }
                }

                // Runs after commit and outside the lock: newly removed competitors lose their
                // karts and laps first, then queued competitors get karts from the map.
                foreach (var rc in insertedRemovedRaceCompetitors)
                    UnassignKart(Race.Id, rc.Id, unassignLaps: true);

                foreach (var rc in competitorsFromTxMap)
                    AssignKartFromTxMap(Race.Id, rc.Id, rc.CompetitorNumber);

                OnResultsChanged();
            }
        }

        /// <summary>
        /// Adds entries without clearing earlier ones; if several rows share a transponder Id, the
        /// last one read wins.
        /// </summary>
        private void LoadTransponderMap(IReadOnlySession nhSession)
        {
            foreach (var entry in nhSession.QueryOver<TransponderMap>().Where(x => x.TransponderId > 0).List())
                _transponderNumberMap[entry.TransponderId] = entry.KartNumber;
        }

        #region Broadcasted events

        /// <summary>
        /// Publishes the race, the changed laps and the race's highest lap sequence; nothing is
        /// sent without a race or when laps is empty.
        /// </summary>
        private void NotifyLapsChanged(IReadOnlyCollection<Lap> laps)
        {
            if (Race != null && laps.Any())
                _lapsChanged.OnNext(Tuple.Create(Race, laps, Race.MaxLapSequence()));
        }

        // We don't have an actual start time so we use the time of the first race passing
        public void SetFirstPassing(Passing passing, bool fireResultChanged)
        {
            // The public overload always treats the passing as a first start, not a restart.
            SetFirstPassing(passing, fireResultChanged, isRestart: false);
        }

        private void SetFirstPassing(Passing passing, bool fireResultChanged, bool isRestart)
        {
            using (_instrumentation.Instrument("SetFirstPassing"))
            {
                lock (_lock)
                {
                    // The tuple-returning overload, given the passing's primary timestamp and
                    // time, returns the race's laps and the subset that changed.
                    var (laps, changedLaps) = SetFirstPassing(passing.PrimaryTimestamp.Item1, passing.Time.Value, isRestart);

                // Status, track temperature, race start and passing updates run in this order, all
                // under _lock.
                Race.ChangeStatus(RaceStatus.InProgress); // explicitly change the current status

                SetStartTrackTemp(Race);

                StartRace(Race.Id, passing.PrimaryTimestamp.Item1, passing.Time.Value);

                var passingList = laps.ToList();

                UpdatePassings(passingList, null, null);

                // Current run state for KS real-time leaderboard
                _runningCompetitors.Clear();
                // Rebuilds the running set from the trigger passing and the returned laps, keeping
                // valid ones only. The Contains check runs lazily against the set as it fills, so
                // passings that share a transponder add its Id once.
                foreach (var tid in passing.ConcatOne(passingList).Distinct()
                                    .Where(p => p.Status == PassingStatus.Valid)
                                    .Select(p => GetTransponderId(p.Transponder))
                                    .Where(tid => !_runningCompetitors.Contains(tid)))
                {
                    _runningCompetitors.Add(tid);
                }

                    // Subscribers are told only about changedLaps, not every lap returned.
                    NotifyLapsChanged(changedLaps);
                }

                // Results are recalculated outside the lock, and only when the caller asks for it.
                if (fireResultChanged)
                    OnResultsChanged();
            }
        }

        #endregion

        private void EndYellowFlag()
        {
            // Calling this with no yellow flag active does nothing, so repeated calls log no
            // duplicate events.
            if (!_yellowFlag)
                return;

            using (_instrumentation.Instrument("EndYellowFlag"))
            {
                // The end of the yellow is logged at the race's last passing timestamp, not the
                // wall-clock time.
                LogEvent(SessionEventType.EndFullCourseYellow, Race.GetLastPassingTimestamp());
                _yellowFlag = false;
                // The flag is cleared before this call, so CurrentRaceState is read with the
                // yellow already off.
                NotifyRaceState(CurrentRaceState);
            }
        }
    }
}
