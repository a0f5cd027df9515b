/*
 * Loads a race session into the timing engine under `_lock`. It first checks competitors and
 * transponders in a separate NHibernate session, then tears down the previous session's state and
 * resolution context. It then reloads the race with its passings and restores the clock and race
 * state from the stored status. Finally it publishes configuration, weather, passings and possibly
 * a resync request. The timing configuration (track, clock start mode, minimum lap time, start
 * lap) is built when a session loads and rebuilt when a caller or the clock start setting changes
 * it; minimum lap time and start lap are also saved on the session record. Helpers build the kart
 * and transponder lookups keyed by transponder number, team driver names, the display advance and
 * the arrive-and-drive state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using Newtonsoft.Json;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Model;
using NHibernate;

namespace RaceManagement.Timing.Engine
{
    /// <summary>
    /// Timing engine supporting the base race operations such as selecting a race 
    /// and changing the currently selected track.
    /// </summary>
    public partial class TimingEngine : ITimingEngine, IDisposable
    {
        /// <summary>
        /// Returns false only when the competitor check fails, reporting the reason through
        /// errorCallback; otherwise it returns true with Race replaced. Everything runs inside
        /// `_lock`, so only one session switch or related update proceeds at a time.
        /// </summary>
        private bool SetRace(int eventId, int raceId, bool suppressResync, Action<string> errorCallback)
        {
            // Zero stands for "no session loaded"; this value is handed to OnCurrentSessionChanged
            // once the new race is in place.
            int oldRaceId = Race?.Id ?? 0;
            _logger.Info($"SetRace: current: {oldRaceId}, new: {raceId}");
            using (_instrumentation.Instrument("SetRace"))
            {
                lock (_lock)
                {
                    // Passings held while no race is loaded are cleared further down, so this
                    // warning is the only record of them.
                    if (Race == null && _tempPassings != null && _tempPassings.Any())
                    {
                        _logger.WarnFormat("***** {0} Temp passings exist when loading session.  Passings will be lost [{1}]", _tempPassings.Count, string.Join(",",_tempPassings.Select(p => $"Loop:{p.Loop.Code},Tx:{p.Transponder},Timestamp:{p.PrimaryTimestamp.Item1}")));
                    }

                    // Captured before Race changes; only a load that starts from no loaded race
                    // may ask the timing devices to resend passings.
                    var wasAlreadyLoaded = Race != null;
                    // Reset so that a previous session's last passing cannot trigger a resync
                    // request for this one.
                    _lastLoadedPassing = null;
                    // first check the race to update
                    using (var confirmSession = _resolutionContext.Resolve<ISession>())
                    {
                        // The checks use their own session and transaction, taken from the
                        // resolution context before that context is disposed and replaced below.
                        using (var tx = confirmSession.BeginTransactionEx("SetRace"))
                        {
                            var confirmRace = confirmSession.GetSessionWithCompetitors(raceId, eventId);

                            // The empty-competitor check applies only when the race neither
                            // expects everyone in groups nor auto-assigns transponders. On failure
                            // it returns before the current session state is torn down and without
                            // committing.
                            if (!confirmRace.ExpectAllInGroups && !confirmRace.AutoAssignTx)
                            {
                                if (confirmRace.ActiveRaceCompetitors.Count == 0 && _transponderNumberMap.Count == 0 && _karts.Count == 0)
                                {
                                    errorCallback("No competitors have been assigned to this race.\nPlease ensure the grid has been generated and saved, then re-select the race");
                                    return false;
                                }
                            }

                            if (_karts == null || !_karts.Any())
                            {
                                // This is only a warning; loading continues even when no
                                // competitor has a mapped transponder.
                                if (_transponderNumberMap.Count == 0 && confirmRace.AllTranspondersUnmapped() && confirmRace.Event.KartAssignmentType != KartAssignmentType.None)
                                {
                                    _warnings.OnNext(new TimingWarning(raceId, "No competitors for this race have been assigned a transponder - please check all transponder mappings then re-select the race"));
                                }
                            }


                            // Each entry pairs a transponder long number with the competitors
                            // sharing it, and one warning is raised per entry, e.g. "#5 A & #12 B
                            // have the same transponder - TX 42 (1234567)". The id part is shown
                            // only when the long number is in the transponder lookup.
                            var dups = GetDuplicateTransponders(confirmRace);
                            if (dups.Any())
                            {
                                foreach (var dup in dups)
                                {
                                    string txString;
                                    if (_transpondersByLongNumber.TryGetValue(dup.Key, out var foundTransponder))
                                    {
                                        txString = $"TX {foundTransponder.Id} ({dup.Key})";
                                    }
                                    else
                                    {
                                        txString = "TX " + dup.Key;
                                    }
                                    string message = $"{string.Join(" & ", dup.Value.Select(c => c.NumberAndName).ToArray())} have the same transponder - {txString}. These competitors have been unassigned";
                                    _warnings.OnNext(new TimingWarning(raceId, message));
                                }
                            }
                            // Persists any changes made to the race during these checks before the
                            // race is reloaded in the main session.
                            confirmSession.Update(confirmRace);
                            tx.Commit();
                        }
                    }

                    // if the session is still in progress, then mark it as finished so that we 
                    // don't rebuild the laps again later (leads to performance problems)
                    if (Race?.Status == RaceStatus.InProgress)
                    {
                        SetSessionAsFinished();
                    }

                    // We'll start with a fresh session multon each time we switch events
                    _logger.Info("Cleaning up session and resolution context");
                    // Both sessions are disposed and nulled before the resolution context is
                    // replaced, so nothing from the previous race carries over.
                    _nhSession.SafeDispose();
                    _nhSession = null;
                    _passingSession.SafeDispose();
                    _passingSession = null;

                    _resolutionContext.SafeDispose();
                    _resolutionContext = _serviceLocator.CreateResolutionContext();

                    // Per-session caches are reset here, before the new race is loaded.
                    LatestResult = null;
                    _lastIntermediatePrint = 0;
                    _teamDrivers.Clear();
                    _tempPassings.Clear();

                    using (var tx = MainSession.BeginTransactionEx("SetRace"))
                    {
                        // The race and its passings load inside a transaction that stays open
                        // until the state has been restored from the race's status.
                        var race = new NhSessionWrapper(MainSession).LoadSessionWithPassings(raceId);

                        Event = race.Event;

                        // Touch lazy collections so that we have populated data before making it available to
                        // the rest of the app
                        foreach (var eventOfficial in Event.Officials)
                        {
                            var official = eventOfficial.Official;
                            var role = eventOfficial.Role;
                        }

                        var group = race.Groups.LastOrDefault();

                        if (race.Status == RaceStatus.InProgress || race.Status == RaceStatus.RedFlag)
                        {
                            // Kept only for sessions under way; it decides later whether a
                            // resync request is worth sending.
                            _lastLoadedPassing = race.GetLastStartFinishPassing();
                        }

                        // Race is assigned before the grid, kart and timer steps, some of which
                        // read Race rather than the local variable.
                        Race = race;

                        race.CheckAllInGrid(false);

                      

                        // A snapshot of the active competitors, so the kart-number and transponder
                        // steps work on one fixed set.
                        var theRaceCompetitors = new List<RaceCompetitor>(race.ActiveRaceCompetitors);

                        // With the transponder map in use, duplicate kart numbers are cleared and
                        // the rest stored. Otherwise every active competitor's kart number is
                        // cleared.
                        var useTransponderMap = UseTransponderMap(race);

                        if (useTransponderMap)
                        {
                            race.ClearDuplicateKartNumbers();
                            race.StoreKartNumbers();
                        }
                        else
                        {
                            foreach (var raceCompetitor in theRaceCompetitors)
                            {
                                race.ClearKartNumber(raceCompetitor, false);
                            }
                        }

                        LoadEntrantTransponderMap(theRaceCompetitors, useTransponderMap);

                        //Touch Kart for NHibernate
                        foreach (var raceCompetitor in theRaceCompetitors.Where(c => !c.IsOwnerDriver))
                        {
                            var kart = raceCompetitor.Karts.LastOrDefault();
                        }

                        race.GetSessionLaps(false);

                        // Competitors flagged as unassigned, or with no kart at all, are rebuilt
                        // in grid order.
                        RebuildUnassignedCompetitors(race.ActiveRaceCompetitors.Where(rc => rc.KartUnassigned || !rc.Karts.Any()).OrderBy(x => x.GridPosition));
                        IsLastLap = false;
                        _competitorsOnLastLap.Clear();
                        _ignoredTransponders.Clear();

                        // The timer takes the session duration before any Start or Stop call in
                        // the status switch below.
                        _sessionTimer.Initialize(race.Duration, RemainingDurationDirection);
                        UpdateSessionDuration(race.Id, race.Duration);
                        // Published before the switch because the in-progress case reads the
                        // configuration's clock start mode.
                        _sessionTimingConfiguration.OnNext(BuildSessionTimingConfiguration(race));

                        // Restores the engine's run state from the stored status: InProgress runs,
                        // RedFlag pauses, Finished and ResultConfirmed end, and any other status
                        // is treated as formation.
                        switch (race.Status)
                        {
                            case RaceStatus.InProgress:
                                if (Race.RaceStartTime.HasValue)
                                {
                                    // A session in progress restarts the clock only under green-flag
                                    // clock start, and only when both the start time and the start
                                    // timestamp were stored.
                                    if (race.RaceStartTimestamp != null && _sessionTimingConfiguration.Value != null && _sessionTimingConfiguration.Value.ClockStartMode == ClockStartMode.GreenFlag)
                                    {
                                        _sessionTimer.Start(race.RaceStartTime.Value, (TimeStamp)race.RaceStartTimestamp);
                                    }
                                }
                                SetSessionState(RaceState.Running);
                                if (race.Event.IsArriveAndDriveEvent)
                                {
                                    SetArriveAndDriveState(ArriveAndDriveState.Running);
                                }
                                break;
                            // Under red flag the clock restarts whenever a start time and
                            // timestamp exist, whatever the clock start mode, and every active
                            // competitor's transponder is counted as already seen under the red
                            // flag.
                            case RaceStatus.RedFlag:
                                if (race.RaceStartTime.HasValue)
                                {
                                    if (race.RaceStartTimestamp != null)
                                    {
                                        _sessionTimer.Start(race.RaceStartTime.Value, (TimeStamp)race.RaceStartTimestamp);
                                    }
                                }
                                SetSessionState(RaceState.RedFlag);
                                _competitorsSeenUnderRedFlag.AddRange(race.ActiveRaceCompetitors.Select(x => x.TransponderNumber));
                                var redFlagEvents = MainSession.QueryOver<SessionEvent>()
                                                     .Where(s => s.Session.Id == race.Id)
                                                     .And(s => s.Type == SessionEventType.RedFlag)
                                                     .OrderBy(s => s.EventDateTime).Desc
                                                     .List();
                                if (redFlagEvents.Any())
                                {
                                    if (race.RaceStartTime.HasValue)
                                    {
                                        var lastRedFlagTime = redFlagEvents.First().EventDateTime;
                                        // The clock is paused at the offset of the latest red flag
                                        // from the race start. For example, a start at 14:00:00
                                        // and a red flag at 14:12:30 pause it at 12:30. A red flag
                                        // stamped before the start gives zero instead of a
                                        // negative offset.
                                        var raceClockXSecondsIntoSession = lastRedFlagTime.Subtract(race.RaceStartTime.Value);
                                        if (raceClockXSecondsIntoSession.TotalSeconds < 0)
                                        {
                                            raceClockXSecondsIntoSession = TimeSpan.Zero;
                                        }
                                        PauseRaceTimer(race.Id, raceClockXSecondsIntoSession);
                                        // This break leaves the switch, so the plain pause below
                                        // runs only when there is no red-flag event or no start
                                        // time.
                                        break;
                                    }
                                }
                                PauseRaceTimer(race.Id);
                                break;

                            case RaceStatus.Finished:
                            case RaceStatus.ResultConfirmed:
                                if (race.RaceStartTime.HasValue)
                                {
                                    if (race.RaceStartTimestamp != null)
                                    {
                                        // A finished session that had started has its timer
                                        // stopped at the current system time.
                                        _sessionTimer.Stop(_systemTime.Now);
                                    }
                                }
                                EndRace(race.Id, true); // do not raise end race message here - it will kick off an automated results calculation
                                break;

                            default:
                                SetSessionState(RaceState.Formation);
                                break;
                        }

                        // Cleared after the switch has set the new state.
                        _previousState = RaceState.NotSet;
                        tx.Commit();
                    }

                    // Finished or confirmed sessions show their stored weather. Otherwise the
                    // engine's current weather is applied with the flag set to true.
                    if (Race.Status == RaceStatus.Finished || Race.Status == RaceStatus.ResultConfirmed)
                    {
                        UpdateWeatherStatus(Race.WeatherStatus, false);
                    }
                    else
                    {
                        UpdateWeatherStatus(_currentWeatherStatus, true);
                    }

                    // Load team drivers
                    SetTeamDrivers(Race);

                    PublishLiveResults = Race.PublishLiveResults;

                    // Raised once Race, its state and its weather are set, with the id of the
                    // session that was loaded before (0 if none).
                    OnCurrentSessionChanged(oldRaceId, Race);

                    // load the existing passings for the session
                    foreach (var passing in Race.PassingCollection)
                    {
                        _passingAdded.OnNext(Tuple.Create(passing, false));
                    }

                    // A resync request goes out only on a first load without suppression, when the
                    // devices support it and the session was under way with a start/finish passing
                    // found at load.
                    if (!wasAlreadyLoaded && !suppressResync)
                    {
                        if (_timingDevices.CanResyncPassings)
                        {
                            if (_lastLoadedPassing != null)
                            {
                                _logger.Warn("Sending MayHaveMissedPassings message");
                                _mayHaveMissedPassings.OnNext(Unit.Default);
                            }
                            else
                            {
                                _logger.WarnFormat("*** Skipping MayHaveMissedPassings message - no passings found for session [{0} - {1}, {2}]",Race.Id,Race.Name,Race.Status);
                            }
                        }
                    }

                    // Arrive-and-drive is stopped whenever the new session's event is not an
                    // arrive-and-drive event.
                    if (!Race.Event.IsArriveAndDriveEvent)
                    {
                        StopArriveAndDrive();
                    }

                    RecordCurrentSession(Race);

                    _logger.InfoFormat("Session {0} loaded", raceId);
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns the current configuration unchanged for a null race. The clock start mode
        /// carries over from the current configuration, or comes from the settings when there is
        /// none, and the start lap always comes from the race. The minimum lap time comes from the
        /// race when there is no current configuration or the track differs. Otherwise it is kept:
        /// with the current track 3 at 30s, a race on track 5 with 25s gives 25s, while a race on
        /// track 3 keeps 30s.
        /// </summary>
        private SessionTimingConfiguration BuildSessionTimingConfiguration(Session race)
        {
            var currentConfig = _sessionTimingConfiguration.Value;

            if (race == null)
            {
                return currentConfig;
            }

            var sessionIsNewToTimingConfig = currentConfig != null && currentConfig.TrackId != race.Track.Id;

            var timingConfiguration = new SessionTimingConfiguration
            {
                TrackId = race.Track.Id,
                TrackName = race.Track.Name,
                ClockStartMode = currentConfig?.ClockStartMode ?? _settings.ClockStartMode,
                MinimumLaptime = sessionIsNewToTimingConfig || currentConfig == null ? race.MinimumLaptime : currentConfig.MinimumLaptime,
                StartLapNumber = race.FirstTimedLapNumber
            };

            return timingConfiguration;
        }

        /// <summary>
        /// Setting values that do not parse as a ClockStartMode are ignored. Passing null for the
        /// rest keeps the track, start lap and minimum lap time of the current configuration.
        /// </summary>
        private void ClockStartModeSettingChanged(string newSettingValue)
        {
            if (Enum.TryParse(newSettingValue, out ClockStartMode mode))
            {
                UpdateSessionTimingConfiguration(null, mode, null, null);
            }
        }

        /// <summary>
        /// A track is loaded only when an id is given that differs from the configuration's. A new
        /// track reaches the session record only together with a minimum lap time or start lap. The
        /// new configuration is published last, after any session save and results notification.
        /// </summary>
        public void UpdateSessionTimingConfiguration(int? trackId, ClockStartMode clockStartMode, TimeStamp? minLaptime, int? startLapNumber)
        {
            SessionTimingConfiguration oldConfig = _sessionTimingConfiguration.Value;
            Session oldSession = Race;
            Track newTrack = null;
            SessionTimingConfiguration newConfig;


            if (trackId != null && trackId != oldConfig.TrackId)
            {
                newTrack = MainSession.Get<Track>(trackId);
            }

            // A start lap counts as changed only when one is given and differs from the
            // configuration's; a null start lap keeps the current one.
            var startLapChanged = oldConfig != null && startLapNumber != null && oldConfig.StartLapNumber != startLapNumber;
            // The session is written only when one is loaded and a minimum lap time or start lap
            // is given.
            if (oldSession != null && (minLaptime != null || startLapNumber != null))
            {
                UpdateSessionMinLaptimeAndStartLap(oldSession, minLaptime, startLapNumber, newTrack);
            }

           

            newConfig = new SessionTimingConfiguration
            {
                TrackId = newTrack?.Id ?? oldConfig.TrackId,
                TrackName = newTrack?.Name ?? oldConfig.TrackName,
                ClockStartMode = clockStartMode,
                // Kept when neither it nor the start lap is given, as the session's own is then
                // left unchanged.
                MinimumLaptime = minLaptime != null || startLapNumber != null ? minLaptime : oldConfig.MinimumLaptime,
                StartLapNumber = startLapNumber ?? oldConfig.StartLapNumber
            };

            // When the start lap changes on a session that has started, the start time is reset
            // from the timer's recorded start timestamp and time. It uses the green-flag timestamp
            // if one exists, or else the race start timestamp, and then saves the session and
            // signals changed results.
            if (startLapChanged && oldSession != null && oldSession.RaceStartTimestamp != null)
            {
                oldSession.SetRaceStartTime(_sessionTimer.SessionStartTimestamp.Value, _sessionTimer.SessionStartTime.Value, oldSession.GreenFlagTimestamp ?? oldSession.RaceStartTimestamp.Value);

                UpdateSession(oldSession, true);
                OnResultsChanged();
            }

            _sessionTimingConfiguration.OnNext(newConfig);
        }


        /// <summary>
        /// Joins the main session's active transaction when there is one; otherwise it begins,
        /// commits and disposes its own. Failures are logged and not rethrown, so the caller goes
        /// on to publish the new configuration even if the save failed.
        /// </summary>
        private void UpdateSessionMinLaptimeAndStartLap(Session race, TimeStamp? minLaptime, int? startLapNumber, Track track)
        {
            using (_instrumentation.Instrument("UpdateSessionMinLaptimeAndStartLap"))
            {
                var tx = MainSession.Transaction;
                var beganTransaction = tx != null && tx.IsActive;

                try
                {
                    if (!beganTransaction)
                    {
                        tx = MainSession.BeginTransactionEx("UpdateSessionMinLaptimeAndStartLap");
                    }

                    // trigger a lazy load before setting the collection to readonly - shouldn't really be necessary before this,
                    // as the retrieved object is guaranteed to be immutable (read-only), and will end up as a separate type.
                    var throwaway = MainSession.Get<Session>(race.Id);

                    _logger.InfoFormat("Setting Session {0} to non-readonly",race.Id);
                    // The session is made writable so that the changes below are saved by the
                    // update.
                    MainSession.SetReadOnly(race, false);

                    race.MinLaptimeOverride = minLaptime;

                    // The start lap and track are changed only when given, while the override
                    // always takes the value passed in.
                    if (startLapNumber != null)
                    {
                        race.FirstTimedLapNumber = (int)startLapNumber;
                    }

                    if (track != null)
                    {
                        race.Track = track;
                    }

                    MainSession.Update(race);
                    if (!beganTransaction)
                    {
                        tx.Commit();
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Unable to save session update [SessionId: {race.Id}].", e);
                }
                finally
                {
                    // Only a transaction begun here is disposed, so a caller's active transaction
                    // stays open.
                    if (!beganTransaction)
                    {
                        tx?.TryDispose(_logger);
                    }
                }
            }
        }

        /// <summary>
        /// Maps each competitor id to its drivers joined with "/", e.g. "D1/D2". Competitors with a
        /// null or empty driver list get no entry, and the map is cleared first.
        /// </summary>
        private void SetTeamDrivers(Session race)
        {
            _teamDrivers.Clear();
            foreach (var team in race.RaceCompetitors.Where(x => x.Drivers != null && x.Drivers.Any()))
            {
                _teamDrivers[team.Id] = string.Join("/", team.Drivers);
            }
        }
        /// <summary>
        /// Publishes the session id and status together with the engine's current track
        /// temperature.
        /// </summary>
        private void OnWeatherChanged(int sessionId, WeatherStatus status)
        {
            _weatherStatusChanged.OnNext(Tuple.Create(sessionId, status, _trackTemp));
        }

        /// <summary>
        /// A missing or non-numeric DisplayAdvance setting sets the advance to 0.
        /// </summary>
        private void SetDisplayAdvance()
        {
            var advance = _settings[TimingSettingKey.DisplayAdvance];
            int offset;
            offset = (advance != null && int.TryParse(advance, out var parsedOffset)) ? parsedOffset : 0;
            _sessionTimer.SetAdvance(offset);
        }

        /// <summary>
        /// The field is set before the event is raised, so subscribers reading the state see the
        /// new value.
        /// </summary>
        private void SetArriveAndDriveState(ArriveAndDriveState newState)
        {
            _arriveAndDriveState = newState;
            _arriveAndDriveStateChanged.OnNext(_arriveAndDriveState);
        }

        /// <summary>
        /// Only non-archived karts with a transponder number above zero are kept. When two karts
        /// share a number, the first one listed wins. Any load error is logged and yields an empty
        /// dictionary.
        /// </summary>
        private Dictionary<int, Kart> LoadKarts(IReadOnlySession statelessSession)
        {
            try
            {
                return statelessSession.QueryOver<Kart>().Where(k => !k.Archived).Fetch(x => x.TransponderLog).Eager
                    .List()
                    .Where(x => x.TransponderNumber > 0)
                    .ToLookup(x => x.TransponderNumber, x => x)
                    .ToDictionary(x => x.Key, x => x.FirstOrDefault());
            }
            catch (Exception e)
            {
                _logger.Error("Error loading karts.", e);
                return new Dictionary<int, Kart>();
            }
        }

        /// <summary>
        /// The first transponder seen for each long number is kept, including entries already in
        /// the lookup. Each later one adds a line naming both ids, and one message carrying all the
        /// lines is sent only if at least one duplicate was found.
        /// </summary>
        private void LoadTransponders(IReadOnlySession statelessSession)
        {
            var sb = new StringBuilder();
            var duplicateEntryFound = false;
            foreach (var transponder in statelessSession.QueryOver<Transponder>().List())
            {
                if (_transpondersByLongNumber.TryGetValue(transponder.LongNumber, out var val))
                {
                    sb.AppendLine($"{transponder.LongNumber} has codes {val} and {transponder.Id}");
                    duplicateEntryFound = true;
                }
                else
                {
                    _transpondersByLongNumber[transponder.LongNumber] = transponder;
                }
            }

            if (duplicateEntryFound)
            {
                _messenger.Send(new DuplicateTransponderMappingMessage(sb));
            }
        }

        /// <summary>
        /// With no current stream, the next one is returned as is; otherwise the two are merged.
        /// </summary>
        private static IObservable<T> MergeObservable<T>(IObservable<T> current, IObservable<T> next)
        {
            return current != null ? Observable.Merge(current, next) : next;
        }
    }
}
