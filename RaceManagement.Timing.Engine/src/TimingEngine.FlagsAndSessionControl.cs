/*
 * Handles race control for the loaded session: red and yellow flags, marking everyone finished,
 * rolling back to a lap, pausing and resuming the race timer, moving to the next session, ending
 * timing for an event, changing duration and type, ignoring transponders and mapping competitors
 * to karts. Most state-changing methods first check that the given id matches the loaded Race and
 * then work inside an instrumentation scope under _lock. Several of them raise OnResultsChanged
 * only after the lock is released. The transponder-to-competitor map, the last-lap set, the
 * seen-under-red set and the ignored-transponder set are shared with the rest of the engine and
 * are updated here together with the Race's passings and laps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Model;

namespace RaceManagement.Timing.Engine
{
    public partial class TimingEngine : ITimingEngine, IDisposable
    {
        #region Properties

        /// <summary>
        /// RedFlag and SetRace read this state to refuse work once the session has ended or taken
        /// the chequered flag, or, for SetRace, while it is running.
        /// </summary>
        public RaceState CurrentRaceState { get; private set; }

        public bool PublishLiveResults { get; set; }

        public Event Event { get; set; }

        public Session Race { get; private set; }

        /// <summary>
        /// Cleared by EndTimingForEvent and read without the lock by
        /// GetNumberOfLapsForEventCompetitor.
        /// </summary>
        public CurrentResult? LatestResult { get; private set; }

        #endregion

        #region Public Methods



        /// <summary>
        /// Returns false with nothing changed when no race is loaded, the id differs, or the
        /// session is over. It also returns false when the race has no current result, but by then
        /// the yellow flag has been ended, the state set to RedFlag, the event logged and the
        /// seen-under-red set cleared.
        /// </summary>
        public bool RedFlag(int sessionId)
        {
            if (Race == null || Race.Id != sessionId || CurrentRaceState == RaceState.Ended || CurrentRaceState == RaceState.ChequeredFlag)
            {
                return false;
            }

            _logger.Info($"Red flagging session {sessionId}");

            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                lock (_lock)
                {
                    EndYellowFlag();
                    SetSessionState(RaceState.RedFlag);

                    // The red flag event is stamped with the last passing's timestamp, and its
                    // EventDateTime sets the elapsed time at which the timer is paused below.
                    var redFlagLogEvent = LogEvent(SessionEventType.RedFlag, Race.GetLastPassingTimestamp());

                    // The set is rebuilt for each red flag, so competitors marked during an
                    // earlier stoppage do not carry over.
                    _competitorsSeenUnderRedFlag.Clear();

                    var result = Race.GetCurrentResult();
                    if (result == null)
                    {
                        return false;
                    }

                    // Only time-based sessions (Time or TimePlusLap) shorter than one hour with a
                    // known start get their timer frozen. For example, a start at 14:00:00 and a
                    // red flag logged at 14:12:30 pause the timer at 12:30 elapsed. Lap-based
                    // sessions and sessions of an hour or more are not paused here.
                    if (Duration != null
                        && (Duration.Units == SessionDuration.Unit.Time || Duration.Units == SessionDuration.Unit.TimePlusLap) && Duration.ToTimeSpan() < 1.Hour()
                        && Race.RaceStartTime.HasValue)
                    {
                        var elapsedAtRedFlag = redFlagLogEvent.EventDateTime - Race.RaceStartTime.Value;
                        // A red flag event stamped before the recorded start would give a negative
                        // elapsed time, so it is clamped to zero.
                        if (elapsedAtRedFlag.TotalSeconds < 0) { elapsedAtRedFlag = TimeSpan.Zero; }

                        PauseRaceTimer(sessionId, elapsedAtRedFlag);
                    }

                    var competitorInfos = result.Value.Result;

                    foreach (var competitorInfo in competitorInfos)
                    {
                        // The first entry of the result is the reference. If it last crossed at
                        // 100.0 s, a competitor at 100.0 s is marked as seen under red and one at
                        // 98.5 s is not. An empty result skips the loop, so index 0 is never read.
                        if (competitorInfo.LastLapTimestamp >= competitorInfos[0].LastLapTimestamp)
                        {
                            // The long transponder number is turned into the transponder's Id when
                            // it is known and kept as is otherwise, so entries match the keys that
                            // RollbackToLap adds from _competitorTransponderMap.
                            var transponderId = _transpondersByLongNumber.TryGetValue(competitorInfo.Transponder, out var t) ? t.Id : competitorInfo.Transponder;
                            _competitorsSeenUnderRedFlag.Add(transponderId);
                        }
                    }

                    UpdateSession(Race, true);
                }
            }

            return true;
        }

        /// <summary>
        /// Logs a full-course yellow and sets _yellowFlag, then notifies with the unchanged
        /// CurrentRaceState; the race state itself stays as it was.
        /// </summary>
        public bool StartYellowFlag(int sessionId)
        {
            if (Race == null || Race.Id != sessionId)
            {
                return false;
            }
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                lock (_lock)
                {
                    LogEvent(SessionEventType.FullCourseYellow, Race.GetLastPassingTimestamp());

                    _yellowFlag = true;
                    NotifyRaceState(CurrentRaceState);
                }
            }

            return true;
        }

        /// <summary>
        /// Public wrapper that runs the parameterless EndYellowFlag under the lock and returns true
        /// whenever the session matches.
        /// </summary>
        public bool EndYellowFlag(int sessionId)
        {
            if (Race == null || Race.Id != sessionId)
            {
                return false;
            }

            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                lock (_lock)
                {
                    EndYellowFlag();
                }
            }

            return true;
        }

        /// <summary>
        /// Puts every competitor in the current result on the last lap, then finishes the session
        /// and sets _allFinished. Returns false without finishing when there is no current result.
        /// </summary>
        public bool AllCompetitorsFinished(int sessionId)
        {
            if (Race == null || Race.Id != sessionId)
            {
                return false;
            }

            _logger.Info($"Setting all competitors finished for session {sessionId}");

            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                lock (_lock)
                {
                    var result = Race.GetCurrentResult();
                    if (result == null)
                    {
                        return false;
                    }

                    foreach (var competitorInfo in result.Value.Result)
                    {
                        var competitorId = GetTransponderId(competitorInfo.Transponder);
                        // Transponder ids of zero or less are skipped, and an id already present
                        // is not added a second time.
                        if (!_competitorsOnLastLap.Contains(competitorId) && competitorId > 0)
                        {
                            _competitorsOnLastLap.Add(competitorId);
                        }
                    }

                    SetSessionAsFinished();
                    _allFinished = true;
                }

                // Raised after the lock is released, so handlers do not run while _lock is held.
                OnResultsChanged();
            }

            return true;
        }

        /// <summary>
        /// Race.RollbackToLap returns the passings it deleted and the laps it removed. These are
        /// persisted through UpdatePassings, logged as a RedFlagRollback stamped with the latest
        /// deleted passing's timestamp, and announced through NotifyLapsChanged.
        /// </summary>
        public void RollbackToLap(int sessionId, int lapNumber, PassingStatus rolledBackLapStatus)
        {
            if (Race == null || Race.Id != sessionId)
            {
                return;
            }

            _logger.Info($"Rolling session {sessionId} back to lap {lapNumber}, {rolledBackLapStatus}");

            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                lock (_lock)
                {
                    var (deletedPassings, removedLaps) = Race.RollbackToLap(lapNumber, rolledBackLapStatus.ToLapStatus());

                    var passingsList = deletedPassings.ToList();

                    UpdatePassings(passingsList);

                    // When nothing was deleted, FirstOrDefault gives the default timestamp for the
                    // event.
                    LogEvent(SessionEventType.RedFlagRollback, passingsList.Select(x => x.PrimaryTimestamp.Item1).OrderByDescending(x => x).FirstOrDefault());

                    //handle possibility that the green flag has changed.
                    if (lapNumber == 0)
                    {
                        // Rolling back to lap 0 undoes the start itself: green flag and race start
                        // are reset to TimeStamp.Zero and DateTime.MinValue, and the session is
                        // saved.
                        Race.SetGreenFlagTime(TimeStamp.Zero, DateTime.MinValue);
                        Race.SetRaceStartTime(TimeStamp.Zero, DateTime.MinValue, TimeStamp.Zero);

                        UpdateSession(Race);
                    }

                    // Every mapped competitor gets the rolled-back status.
                    // AwaitingCrossedFinishLine sets IsLastLap and puts ids above zero on the last
                    // lap, NoRecordRed marks them seen under red, and any other status changes
                    // neither set.
                    foreach (var transponderId in _competitorTransponderMap.Keys)
                    {
                        switch (rolledBackLapStatus)
                        {
                            case PassingStatus.AwaitingCrossedFinishLine:
                                IsLastLap = true;
                                if (transponderId > 0)
                                {
                                    _competitorsOnLastLap.Add(transponderId);
                                }
                                break;
                            case PassingStatus.NoRecordRed:
                                _competitorsSeenUnderRedFlag.Add(transponderId);
                                break;
                        }
                    }

                    NotifyLapsChanged(removedLaps);
                }

                OnResultsChanged();
            }
        }

        /// <summary>
        /// Returns whatever the session timer's Pause returns, or zero when the session does not
        /// match. Unlike the flag methods, it takes no lock.
        /// </summary>
        public TimeSpan PauseRaceTimer(int sessionId)
        {
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                if (Race == null || Race.Id != sessionId)
                {
                    return TimeSpan.Zero;
                }

                return _sessionTimer.Pause();
            }
        }

        /// <summary>
        /// Pauses at a given elapsed session time instead of the timer's own; RedFlag uses this
        /// with the time at the red flag event.
        /// </summary>
        public TimeSpan PauseRaceTimer(int sessionId, TimeSpan sessionTime)
        {
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                if (Race == null || Race.Id != sessionId)
                {
                    return TimeSpan.Zero;
                }

                return _sessionTimer.Pause(sessionTime);
            }
        }

        public void ResumeRaceTimer(int sessionId)
        {
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                if (Race == null || Race.Id != sessionId)
                {
                    return;
                }

                _sessionTimer.Resume(true);
            }
        }

        /// <summary>
        /// Returns AdjustedLaps for the event competitor only when its entry has been Seen. It
        /// returns null when there is no result, no entry, an unseen entry, or any exception.
        /// </summary>
        public int? GetNumberOfLapsForEventCompetitor(int id)
        {
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                try
                {
                    // Copied into a local so that the null check and the search use the same
                    // result even if LatestResult is replaced meanwhile.
                    var result = LatestResult;
                    var compInfo = result?.Result.FirstOrDefault(x => x != null && x.EventCompetitorId == id);
                    return compInfo != null && compInfo.Seen ? (int?)compInfo.AdjustedLaps : null;
                }
                catch (System.Exception ex)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Replaces and saves the session type only when a race is loaded and the type Id differs.
        /// OnResultsChanged is raised even when nothing changed.
        /// </summary>
        public void ChangeSessionType(SessionTypeBase sessionType)
        {
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                lock (_lock)
                {
                    if (Race != null && Race.SessionType.Id != sessionType.Id)
                    {
                        Race.SessionType = sessionType;
                        UpdateSession(Race);
                    }
                }
                OnResultsChanged();
            }

        }

        #endregion

        #region Public Methods

        /// <summary>
        /// DateTime.MinValue stands for a race with no start time yet; Race itself must be loaded,
        /// since it is dereferenced directly.
        /// </summary>
        public DateTime RaceStartTime => Race.RaceStartTime ?? DateTime.MinValue;

        /// <summary>
        /// Switches to the current event's lowest-numbered session after the loaded one, counting
        /// from 0 when no race is loaded. Returns null and changes nothing when there is no later
        /// session.
        /// </summary>
        public Session SelectNextRace(Action<string> errorCallback)
        {
            Session nextSession;
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                lock (_lock)
                {
                    using (var context = _serviceLocator.CreateResolutionContext())
                    {
                        using (var stateless = context.Resolve<IStatelessSession>())
                        {
                            var currentSessionNumber = Race?.Number ?? 0;
                            // The event and number filter runs in the query with Event fetched
                            // eagerly; ordering by Number happens in memory after List().
                            nextSession = stateless.QueryOver<Session>().Fetch(s => s.Event).Eager.Where(s => s.Event == Event && s.Number > currentSessionNumber).List().OrderBy(s => s.Number).FirstOrDefault();
                        }

                        if (nextSession != null)
                        {
                            // Passes true as the third argument, unlike the public SetRace, which
                            // passes false. Errors are logged with the chosen session id before
                            // reaching the caller's callback.
                            SetRace(Event.Id, nextSession.Id, true, e =>
                            {
                                _logger.Error($"Error selecting next session ({nextSession.Id}): " + e);
                                errorCallback.Invoke(e);
                            });
                        }

                        return nextSession;
                    }
                }
            }
        }

        /// <summary>
        /// For the loaded event, finishes an in-progress session and stops arrive-and-drive. It
        /// then resets the timer, clears Event, Race and LatestResult, announces the change from
        /// the old session id to none, resets the race state and records no current session. For
        /// any other event it only stops the decoders, and only when forceStopDecoder is set;
        /// otherwise it returns false.
        /// </summary>
        public bool EndTimingForEvent(int eventId, bool forceStopDecoder)
        {
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                if (Event != null && Event.Id == eventId)
                {
                    // Captured before Race is cleared so the session-changed notification can
                    // still carry it; it is 0 when no race was loaded.
                    var oldSessionId = Race?.Id ?? 0;
                    if (Race?.Status == RaceStatus.InProgress)
                    {
                        SetSessionAsFinished();
                    }

                    _forceNextArriveAndDriveSession = true;
                    SetArriveAndDriveState(ArriveAndDriveState.Stopped);
                    _sessionTimer.Reset();

                    Event = null;
                    Race = null;
                    LatestResult = null;

                    OnCurrentSessionChanged(oldSessionId, null);
                    SetSessionState(RaceState.NotSet);
                    OnResultsChanged();

                    RecordCurrentSession(null);

                    return true;
                }

                if (forceStopDecoder)
                {
                    StopDecoders();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Refused while the current race is Running; otherwise the overload is called with false
        /// and a callback that logs the error before passing it on.
        /// </summary>
        public bool SetRace(int eventId, int raceId, Action<string> errorCallback)
        {
            if (CurrentRaceState == RaceState.Running) { return false; }

            return SetRace(eventId, raceId, false, e => { _logger.Error($"Error setting session ({raceId}): " + e); errorCallback.Invoke(e); });
        }



        public Model.Duration CurrentDuration { get; private set; }

        #endregion

        #region Events

        public IObservable<Unit> MayHaveMissedPassings => _mayHaveMissedPassings;

        #endregion

        #region Public Methods



        /// <summary>
        /// Asks the timing devices for missed passings, given the last loaded passing's
        /// transponder, first raw timestamp and passing number. Does nothing if no passing has been
        /// loaded yet.
        /// </summary>
        public async Task GetMissedLaps()
        {
            using (_instrumentation.Instrument(nameof(GetMissedLaps)))
            {
                if (_lastLoadedPassing == null) { return; }

                await _timingDevices.GetMissedPassings(_lastLoadedPassing.Transponder, _lastLoadedPassing.PrimaryRawTimestamp.Item1, _lastLoadedPassing.PassingNumber, null, null);
            }
        }

        /// <summary>
        /// Publishes the new duration and applies it to the timer. For arrive-and-drive events it
        /// also updates the run duration of each competitor whose run is not complete, then stores
        /// the duration on the Race.
        /// </summary>
        public bool UpdateSessionDuration(int sessionId, SessionDuration duration, Count? direction = null)
        {
            if (Race == null || Race.Id != sessionId)
            {
                return false;
            }
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                _sessionDuration.OnNext(duration);
                Duration = duration;
                _sessionTimer.SetDuration(duration, RemainingDurationDirection);

                if (Race.Event.IsArriveAndDriveEvent)
                {
                    UpdateRunDuration(sessionId, Race.ActiveRaceCompetitors.Where(x => !x.RunComplete.IsTrue()).Select(x => x.Id).ToArray(), duration);
                }

                // An explicit direction wins. Without one, a null duration forces Count.Up and a
                // set duration keeps the current direction; for example, (null, null) gives Up,
                // and (30-minute duration, null) leaves the direction unchanged.
                RemainingDurationDirection = direction ?? (Duration == null ? Count.Up : RemainingDurationDirection);
                Race.Duration = duration;
            }

            return true;
        }

        #endregion

        public void SetRaceTimeVisibility(bool showRaceTimer)
        {
            _sessionTimer.ShowRaceTime(showRaceTimer);
        }

        /// <summary>
        /// Adds the transponder to the ignored set, marks its passings as ignored in the Race,
        /// saves them and announces removed laps. In arrive-and-drive events it also clears the
        /// mapped competitor's run start time.
        /// </summary>
        public bool IgnoreTransponder(int sessionId, int transponderId)
        {
            if (Race == null || Race.Id != sessionId)
            {
                return false;
            }

            _logger.Info($"Ignoring transponder {transponderId} for session {sessionId}");

            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                lock (_lock)
                {
                    _ignoredTransponders.Add(transponderId);

                    IEnumerable<Passing> updatedPassings;
                    IReadOnlyCollection<Lap> removedLaps;

                    if (_competitorTransponderMap.TryGetValue(transponderId, out var racecompetitor))
                    {
                        // A mapped competitor in an arrive-and-drive event, or one not racing a
                        // kart, is unmapped and all its passings are ignored. For kart competitors
                        // and unmapped transponders, passings are ignored by long number instead:
                        // as unmatched passings if a kart carries the transponder, otherwise as
                        // competitor passings.
                        if (Event.IsArriveAndDriveEvent || !racecompetitor.IsKartCompetitor)
                        {
                            _competitorTransponderMap.Remove(transponderId);
                            (updatedPassings, removedLaps) = Race.IgnoreCompetitorPassings(racecompetitor);
                        }
                        else
                        {
                            var longNumber = GetTransponderLongNumber(transponderId);
                            if (GetKartForTransponder(longNumber, transponderId) != null)
                            {
                                (updatedPassings, removedLaps) = Race.IgnoreUnmatchedPassings(longNumber);
                            }
                            else
                            {
                                (updatedPassings, removedLaps) = Race.IgnoreCompetitorPassings(longNumber);
                            }
                        }
                    }
                    else
                    {
                        var longNumber = GetTransponderLongNumber(transponderId);
                        if (GetKartForTransponder(longNumber, transponderId) != null)
                        {
                            (updatedPassings, removedLaps) = Race.IgnoreUnmatchedPassings(longNumber);
                        }
                        else
                        {
                            (updatedPassings, removedLaps) = Race.IgnoreCompetitorPassings(longNumber);
                        }
                    }

                    
                    // Materialised once, so the same passings are both saved and published.
                    var passingsList = updatedPassings.ToList();

                    using (var context = _serviceLocator.CreateResolutionContext())
                    {
                        using (var stateless = context.Resolve<IStatelessSession>())
                        {
                            // All updated passings are saved in one transaction and sent to
                            // _passingsModified only after the commit succeeds.
                            using (var t = stateless.BeginTransactionEx())
                            {
                                foreach (var passing in passingsList)
                                {
                                    stateless.Update(passing);
                                }

                                t.Commit();
                                _passingsModified.OnNext(passingsList);
                            }
                        }
                    }

                    if (removedLaps != null)
                    {
                        NotifyLapsChanged(removedLaps);
                    }

                    //Reset the run start time for competitor in A&D
                    if (Event != null && Event.IsArriveAndDriveEvent && racecompetitor != null)
                    {
                        // A transaction is begun only when MainSession has none active. Otherwise
                        // the variable stays null, the null-conditional Commit and Dispose do
                        // nothing, and the active transaction is left to whoever owns it.
                        ITransaction transaction = null;
                        try
                        {
                            // need to get a fresh transaction in A&D events
                            transaction = MainSession.Transaction != null && MainSession.Transaction.IsActive ? null : MainSession.BeginTransactionEx();
                            racecompetitor.ClearRunStartTime();
                            _logger.InfoFormat("Run time reset for competitor {0}", racecompetitor.CompetitorName);
                            transaction?.Commit();
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged and not rethrown, so the passings already
                            // committed stay ignored and OnResultsChanged still runs.
                            _logger.Error("Unable to update race competitor run start time", ex);
                        }
                        finally
                        {
                            transaction?.Dispose();
                        }
                    }

                }

                OnResultsChanged();
            }

            return true;
        }

        /// <summary>
        /// Linear search of the map by competitor Id; returns 0, the default int, when the
        /// competitor has no transponder.
        /// </summary>
        public int GetTransponder(int raceCompetitorId)
        {
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                return _competitorTransponderMap.Where(x => x.Value.Id == raceCompetitorId).Select(x => x.Key).FirstOrDefault();
            }
        }

        public bool CanMapTransponder(int raceCompetitorId, int transponder, out RaceCompetitor existingCompetitor)
        {
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                // True when the transponder is unmapped, mapped to null, or already held by the
                // same competitor. For example, if transponder 42 belongs to competitor 7, asking
                // for 7 gives true, and asking for 9 gives false with existingCompetitor set to
                // competitor 7.
                return !_competitorTransponderMap.TryGetValue(transponder, out existingCompetitor) || existingCompetitor == null || existingCompetitor.Id == raceCompetitorId;
            }
        }

        /// <summary>
        /// Has no session-id check and dereferences Race directly, so a race must be loaded. If the
        /// competitor is not active, it returns without raising OnResultsChanged.
        /// </summary>
        public void AddCompetitorKartMapping(int raceCompetitorId, int[] assignedKartIds)
        {
            _logger.Info($"Mapping race competitor {raceCompetitorId} for karts [{string.Join(",", assignedKartIds)}]");
            using (_instrumentation.Instrument(MethodBase.GetCurrentMethod().Name))
            {
                lock (_lock)
                {
                    var competitor = Race.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == raceCompetitorId);
                    if (competitor == null) { return; }

                    // Maps the competitor to the transponder number of each kart whose Id is
                    // listed; listed Ids with no known kart are ignored.
                    foreach (var kart in _karts.Where(x => assignedKartIds.Contains(x.Value.Id)).Select(x => x.Value).ToList())
                    {
                        AddCompetitorMapping(competitor, kart.TransponderNumber, false, kart);
                    }

                    if (competitor != null)
                    {
                        // Drops this competitor from the unassigned list and rebuilds the list
                        // ordered by Bounty.
                        var unassignedCompetitors = _unassignedCompetitors.ToList()
                            .Where(x => x.Id != raceCompetitorId);

                        RebuildUnassignedCompetitors(unassignedCompetitors.OrderBy(x => x.Bounty));
                    }
                }

                OnResultsChanged();
            }
        }
    }
}
