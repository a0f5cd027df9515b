/*
 * Applies operator edits to passings and drives the start lifecycle of the loaded race: manual
 * passings, lap assignment, deletion, timestamp edits, status changes, allowing and disallowing
 * lap times, start, false start, first passing, first finisher, and starting, resetting or ending
 * the clock. Most entry points do nothing or return false when no race is loaded or the session id
 * differs from Race.Id. They then take _lock, let Race make the change, and pass the passings and
 * laps it returns to UpdatePassings and NotifyLapsChanged before raising OnResultsChanged.
 * StartRace and StartRaceClock can call each other while _lock is held, which works because C#
 * locks are re-entrant.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Reports;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Messages;
using RaceManagement.Timing.Engine.Model;
using RaceMgt = RaceManagement.Core.Model;
using Pkt = ObriNo.Core.Model;

namespace RaceManagement.Timing.Engine
{
    public partial class TimingEngine: ITimingEngine, IDisposable
    {
        /// <summary>
        /// Returns (false, 0) when no race is loaded, the session id does not match, or no loop can
        /// be found. Otherwise the result is whatever ProcessPassing reports for the new manual
        /// passing.
        /// </summary>
        public async Task<(bool success, long passingId)> AddManualPassing(int sessionId, int? raceCompetitorId,
            RawTimeStamp? timestamp = null)
        {
            if (Race == null)
            {
                return (false, 0);
            }
            
            if (sessionId != Race.Id)
            {
                return (false, 0);
            }
            
            using (_instrumentation.Instrument(nameof(AddManualPassing)))
            {
                // The current device reading is taken even when the caller supplies a timestamp,
                // because the passing must be recorded against a loop. A null loop means no timing
                // source answered.
                var (loop, ts) = await GetCurrentTimestampAsync();
                if (loop == null)
                {
                    return (false, 0);
                }

                // A caller-supplied timestamp takes precedence; the device reading only fills in
                // when none is given.
                var newTimestamp = timestamp ?? ts;
            
                // Without a competitor the passing carries transponder 0 and so is not tied to
                // anyone.
                var transponder = raceCompetitorId == null ? 0 : GetTransponder(raceCompetitorId.Value);
            
                // The same timestamp is stored both as the raw value and as its double form. The
                // remaining numeric fields are zero, the flags are false, and the source is
                // Manual.
                return ProcessPassing(loop, new PassingRecord(loop, 0, transponder, newTimestamp, _systemTime.Now, 0, 0.0, false, false, false, newTimestamp.DoubleValue, false, 
                    PassingSource.Manual, 0.0));
            }
        }

        /// <summary>
        /// When the simulator is connected, the simulator loop is paired with the current UTC time
        /// as an epoch value. Otherwise the timing devices supply both the loop and the timestamp.
        /// </summary>
        private async Task<(Loop, RawTimeStamp)> GetCurrentTimestampAsync()
        {
            if (_simulatorConnected)
            {
                return (_simulatorLoop, new RawTimeStamp(_systemTime.UtcNow.ToEpochTime()));
            }

            return await _timingDevices.GetCurrentTimestamp();
        }

        /// <summary>
        /// Blocking wrapper that waits at most two seconds. On timeout it returns a null loop and
        /// RawTimeStamp.Zero. StartRaceClock checks for that zero value; StartRace uses Item2
        /// without checking it.
        /// </summary>
        private (Loop, RawTimeStamp) GetCurrentTimestamp()
        {
            var timestampTask = GetCurrentTimestampAsync();
            timestampTask.Wait(2.Seconds());

            if (!timestampTask.IsCompleted)
            {
                return (null, RawTimeStamp.Zero);
            }
            
            return timestampTask.Result;
        }
        
        /// <summary>
        /// A competitor id that is not among the active competitors is ignored silently, with no
        /// notification.
        /// </summary>
        public void AssignLap(int sessionId, long lapPassingId, int raceCompetitorId)
        {
            if (Race == null)
                return;
            if (sessionId != Race.Id)
                return;

            using (_instrumentation.Instrument(nameof(AssignLap)))
            {
                lock (_lock)
                {
                    var raceCompetitor = Race.ActiveRaceCompetitors.FirstOrDefault(c => c.Id == raceCompetitorId);
                    if (raceCompetitor != null)
                    {
                        // Race.AssignLap returns every passing and lap whose state changed, not
                        // only the reassigned one, so all of them are published.
                        var (passings, laps) = Race.AssignLap(lapPassingId, raceCompetitor);
                        UpdatePassings(passings);
                        NotifyLapsChanged(laps);
                        OnResultsChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Race.DeletePassing returns the removed passing separately from the passings that were
        /// recalculated. The removed one is published as a deletion and the rest as updates.
        /// </summary>
        public void DeletePassing(int sessionId, long passingId)
        {
            if (Race == null)
            {
                return;
            }
            
            if (sessionId != Race.Id)
            {
                return;
            }
            
            using (_instrumentation.Instrument(nameof(DeletePassing)))
            {
                lock (_lock)
                {
                    var (passing, passings, laps) = Race.DeletePassing(passingId);
                    UpdatePassings(passings, deletedPassings: new[] { passing });
                    NotifyLapsChanged(laps);
                    OnResultsChanged();
                }
            }
        }

        /// <summary>
        /// Race applies the edit. The passings and laps it reports as changed are published under
        /// the lock so listeners see a consistent set.
        /// </summary>
        public void UpdateManualPassingTimestamp(int sessionId, int raceCompetitorId, long lapPassingId,
            Pkt.RawTimeStamp timestamp)
        {
            if (Race == null)
            {
                return;
            }
            
            if (sessionId != Race.Id)
            {
                return;
            }
            
            using (_instrumentation.Instrument(nameof(UpdateManualPassingTimestamp)))
            {
                lock (_lock)
                {
                    var (passings, laps) = Race.UpdateManualPassingTimestamp(raceCompetitorId, lapPassingId, timestamp);
                    UpdatePassings(passings);
                    NotifyLapsChanged(laps);
                    OnResultsChanged();
                }
            }
        }

        /// <summary>
        /// Returns false unless a race is loaded, the id matches and the state is Running. The
        /// red-flag history decides between a red-flag false start and a plain false start.
        /// </summary>
        public bool FalseStart(int sessionId, bool resetClock)
        {
            if (Race == null)
            {
                return false;
            }

            if (sessionId != Race.Id)
            {
                return false;
            }

            _logger.Info($"False starting session {sessionId}, resetting clock: {resetClock}");
            
            using (_instrumentation.Instrument(nameof(FalseStart)))
            {
                if (CurrentRaceState != RaceState.Running)
                {
                    return false;
                }

                // The session events are gathered before the lock is taken; both branches below
                // depend on this list.
                var redFlagEvents = GetRedFlagEvents().ToList();
                
                lock (_lock)
                {
                    // A timer in RaceTime mode keeps its mode; any other mode is switched to
                    // manual.
                    if (_sessionTimer.Mode != SessionTimer.TimerMode.RaceTime)
                    {
                        _sessionTimer.SetToManual();
                    }

                    EndYellowFlag();
                    
                    // Both stay null unless a branch produces changes; the null checks after the
                    // branches skip publishing in that case.
                    IEnumerable<Passing> passings = null;
                    IReadOnlyCollection<Lap> laps = null;
                    
                    if (redFlagEvents.Any())
                    {
                        // False start after a red flag
                        SetSessionState(RaceState.RedFlagFalseStart);
                        // Takes the latest red-flag and latest restart timestamps, falling back to
                        // the type default when none exists. For example, a red flag at 100
                        // followed by a restart at 150 means a restart happened, so everything
                        // between them is rolled back.
                        var lastRedFlagTimestamp = redFlagEvents.Where(e => e.Type == SessionEventType.RedFlag && e.Timestamp.HasValue).OrderByDescending(e => e.Timestamp.Value).Select(e => e.Timestamp.Value).FirstOrDefault();
                        var lastGreenFlagTimestamp = redFlagEvents.Where(e => e.Type == SessionEventType.RedFlagRestart && e.Timestamp.HasValue).OrderByDescending(e => e.Timestamp.Value).Select(e => e.Timestamp.Value).FirstOrDefault();

                        // If the last red flag event happens after the green flag event then a red flag restart has taken place
                        // -- delete everything between the red flag and the green flag
                        if (lastGreenFlagTimestamp > lastRedFlagTimestamp)
                        {
                            (passings, laps) = Race.FalseStartRedFlagRestart(lastGreenFlagTimestamp);
                        }
                        
                        // Only time-based or time-plus-lap sessions shorter than one hour with a
                        // recorded start time get their clock paused. Lap-count sessions and
                        // longer sessions keep their clock.
                        if (Duration != null && (Duration.Units == SessionDuration.Unit.Time || Duration.Units == SessionDuration.Unit.TimePlusLap))
                        {
                            if (Duration.ToTimeSpan() < 1.Hour())
                            {
                                if (Race.RaceStartTime != null)
                                {
                                    // The pause point uses the wall-clock time of the latest red
                                    // flag, not the device timestamp. For example, a start at T
                                    // and a red flag at T+12m30s pause the timer at 12m30s; a
                                    // negative difference is clamped to zero.
                                    var redFlagTime = redFlagEvents.Where(e => e.Type == SessionEventType.RedFlag).OrderByDescending(e => e.EventDateTime).Select(e => e.EventDateTime)
                                        .FirstOrDefault();
                                    var sessionTime = redFlagTime - Race.RaceStartTime.Value;
                                    if (sessionTime.TotalSeconds < 0)
                                    {
                                        sessionTime = TimeSpan.Zero;
                                    }

                                    // With no race lap completed, the green flag time, start time
                                    // and timer are all cleared so the restart begins from
                                    // nothing. The pause below still applies the computed session
                                    // time.
                                    if (Race.HasRaceLap() == false)
                                    {
                                        Race.SetGreenFlagTime(TimeStamp.Zero, DateTime.MinValue);
                                        Race.SetRaceStartTime(TimeStamp.Zero, DateTime.MinValue, TimeStamp.Zero);
                                        _sessionTimer.Reset();
                                    }

                                    PauseRaceTimer(sessionId, sessionTime);
                                }
                            }
                        }
                        // Clearing this stops the next passing from resuming the timer. StartRace
                        // sets it again when it leaves RedFlag or RedFlagFalseStart.
                        _resumeTimerOnNextPassing = false;

                    }
                    else
                    {
                        // False start before a red flag
                        SetSessionState(RaceState.FalseStart);

                        (passings, laps) = Race.FalseStart();

                        // The yellow-flag marker is removed from the rolled-back passings,
                        // matching the EndYellowFlag call above.
                        foreach (var passing in passings)
                        {
                            passing.IsYellowFlag = false;
                        }

                        // The resetClock argument only has an effect in this branch; the red-flag
                        // branch handles the timer itself.
                        if (resetClock)
                        {
                            ResetRaceClock(sessionId);
                        }

                        // Run start times are cleared so each competitor's next run start is taken
                        // afresh.
                        foreach (var raceCompetitor in Race.ActiveRaceCompetitors)
                        {
                            raceCompetitor.ClearRunStartTime();
                        }
                    }

                    if (passings != null)
                    {
                        UpdatePassings(passings);
                    }

                    UpdateSession(Race, statusChanged:true);
                    LogEvent(SessionEventType.FalseStart);

                    if (laps != null)
                    {
                        NotifyLapsChanged(laps);
                    }
                }
            }

            // Running competitors are cleared after the lock is released, on both branches, before
            // results listeners are told.
            _runningCompetitors.Clear();
            OnResultsChanged();
            return true;
        }

        /// <summary>
        /// The red flag events of the current session and the green flags that restarted it.
        /// </summary>
        private IEnumerable<SessionEvent> GetRedFlagEvents()
        {
            return GetSessionEventsForCurrentSession(SessionEventType.RedFlag, SessionEventType.RedFlagRestart);
        }

        /// <summary>
        /// The passing is looked up before the lock is taken; an unknown id returns false. The
        /// session is marked Finished, and the competitors still to cross the line are rebuilt.
        /// </summary>
        public bool SetFirstFinisher(int sessionId, long passingId)
        {
            using (_instrumentation.Instrument(nameof(SetFirstFinisher)))
            {
                if (Race == null)
                {
                    return false;
                }

                if (Race.Id != sessionId)
                {
                    return false;
                }
                
                var passing = Race.GetPassing(passingId);
                if (passing == null)
                {
                    return false;
                }

                _logger.Info($"Setting first finisher for session {sessionId}, passing: [{passingId} {passing.Transponder} {passing.RawTimestamp}]");
                lock (_lock)
                {
                    // The private overload does the processing and returns the passings and laps
                    // it changed.
                    var (processedPassings, laps) = SetFirstFinisher(passing);
                    // Change the status of the session
                    Race.ChangeStatus(RaceStatus.Finished);

                    var allPassings = processedPassings.ToList();
                    UpdatePassings(allPassings);

                    // The last-lap set is rebuilt from scratch rather than merged with its earlier
                    // contents.
                    _competitorsOnLastLap.Clear();
                    // The chosen passing is put first and duplicates are removed. Only passings
                    // awaiting the finish line count, and only transponder ids above zero that are
                    // not already in _runningCompetitors.
                    var competitorsOnLastLap = new[] {passing}.Concat(allPassings).Distinct()
                        .Where(p => p.Status == PassingStatus.AwaitingCrossedFinishLine)
                        .Select(p => GetTransponderId(p.Transponder))
                        .Where(tid => tid > 0 && !_runningCompetitors.Contains(tid));

                    foreach (var competitorOnLastLap in competitorsOnLastLap)
                    {
                        _competitorsOnLastLap.Add(competitorOnLastLap);
                    }

                    NotifyLapsChanged(laps);
                }

                OnResultsChanged();
                return true;
            }
        }

        /*
         * Set the first valid passing that times the session wherever the start type or current state allows it
         */
        public bool SetFirstPassing(int sessionId, long passingId)
        {
            using (_instrumentation.Instrument(nameof(SetFirstPassing)))
            {
                if (Race == null)
                {
                    return false;
                }

                if (Race.Id != sessionId)
                {
                    return false;
                }

                var passing = Race.GetPassing(passingId);
                if (passing == null)
                {
                    return false;
                }
                
                // In FirstPassingReceived mode, a session in Formation or FalseStart is started
                // and clocked from this passing. In any other mode or state, only the green flag
                // time moves to it.
                var clockStartMode = _sessionTimingConfiguration.Value.ClockStartMode;
                if (clockStartMode == ClockStartMode.FirstPassingReceived)
                {
                    if (CurrentRaceState == RaceState.Formation || CurrentRaceState == RaceState.FalseStart)
                    {
                        // Set the start time/timestamp first as the green flag event is based on the start time if there is one
                        // -- if their is no start timestamp then the green flag times will remain null and then be set when the first valid passing is processed
                        StartRace(Race.Id, passing.RawTimestamp.ToTimeStamp(Race.MaxPrecision), passing.Time);
                        // StartRaceClock returns at once if the timer has already started, so a
                        // running clock is not restarted.
                        StartRaceClock(Race.Id, passing.RawTimestamp);
                    }
                    else
                    {
                        // The green flag time uses the passing's primary timestamp rather than a
                        // conversion of its raw timestamp.
                        Race.SetGreenFlagTime(passing.PrimaryTimestamp.Item1, passing.Time.Value);
                    }
                }
                else
                {
                    Race.SetGreenFlagTime(passing.PrimaryTimestamp.Item1, passing.Time.Value);
                }                    

                // The private overload records the passing as the first passing; it runs on every
                // path that reaches here.
                SetFirstPassing(passing, true);
                return true;
            }
        }

        /// <summary>
        /// Passing ids are resolved through Race, and the call returns when no race is loaded. The
        /// passing-based overload below relies on Race being present.
        /// </summary>
        public void SetPassingState(IEnumerable<long> passingIds, PassingStatus newStatus)
        {
            using (_instrumentation.Instrument(nameof(SetPassingState)))
            {
                if (Race == null)
                {
                    return;
                }

                var passings = Race.FindPassings(passingIds);
                SetPassingState(passings, newStatus);
            }
        }

        public void SetPassingState(IEnumerable<Passing> passings, PassingStatus newStatus)
        {
            using (_instrumentation.Instrument(nameof(SetPassingState)))
            {
                lock (_lock)
                {
                    // Race's changed passings are collected and made distinct before publishing,
                    // so a passing reported twice is sent once.
                    var modifiedPassings = new List<Passing>();

                    // Item1 holds the changed passings and Item2 the changed laps.
                    var modified = Race.SetPassingState(passings, newStatus);
                    modifiedPassings.AddRange(modified.Item1);

                    UpdatePassings(modifiedPassings.Distinct());
                    NotifyLapsChanged(modified.Item2);
                }
                
                OnResultsChanged();
            }
        }

        /// <summary>
        /// Race marks the lap times of the given passings as disallowed. Every passing and lap it
        /// reports as changed is published before results listeners are told.
        /// </summary>
        public void DisallowLapTimes(IEnumerable<long> passingIds)
        {
            using (_instrumentation.Instrument(nameof(DisallowLapTimes)))
            {
                if (Race == null)
                {
                    return;
                }

                lock (_lock)
                {
                    var passings = Race.FindPassings(passingIds);
                    var modifiedPassings = new List<Passing>();
                    
                    var modified = Race.DisallowLapTimes(passings);
                    modifiedPassings.AddRange(modified.Item1);

                    UpdatePassings(modifiedPassings.Distinct());
                    NotifyLapsChanged(modified.Item2);
                }

                OnResultsChanged();
            }
        }

        /// <summary>
        /// Mirrors DisallowLapTimes, with Race applying the opposite change and the same publish
        /// sequence.
        /// </summary>
        public void AllowLapTimes(IEnumerable<long> passingIds)
        {
            using (_instrumentation.Instrument(nameof(AllowLapTimes)))
            {
                if (Race == null)
                {
                    return;
                }

                lock (_lock)
                {
                    var passings = Race.FindPassings(passingIds);
                    var modifiedPassings = new List<Passing>();
                    
                    var modified = Race.AllowLapTimes(passings);
                    modifiedPassings.AddRange(modified.Item1);

                    UpdatePassings(modifiedPassings.Distinct());
                    NotifyLapsChanged(modified.Item2);
                }

                OnResultsChanged();
            }
        }

        /// <summary>
        /// The sector count equals the number of splits the timing devices report.
        /// </summary>
        public int GetNumberOfSectors()
        {
            using (_instrumentation.Instrument(nameof(GetNumberOfSectors)))
            {
                return _timingDevices.NumberOfSplits;
            }
        }

        /// <summary>
        /// A cancelled chequered flag goes back through StartRace. Its previous-state check for
        /// ChequeredFlag or Ended reopens the session.
        /// </summary>
        public bool CancelChequeredFlag(int sessionId)
        {
            _logger.Info("Cancelling chequered flag");
            return StartRace(sessionId);
        }

        public bool StartRace(int sessionId)
        {
            return StartRace(sessionId, null, null);
        }
        
        /// <summary>
        /// A supplied timestamp and time are used only when both are present. Otherwise the wall
        /// clock and the device's current timestamp set the green flag, and a device timeout gives
        /// a zero timestamp there. The green flag is only set while it is still null.
        /// </summary>
        private bool StartRace(int sessionId, TimeStamp? startTimestamp, DateTime? startTime)
        {
            if (Race == null)
            {
                return false;
            }
            
            if (Race.Id != sessionId)
            {
                return false;
            }

            _logger.Info($"Starting session {sessionId} startTimestamp: {startTimestamp} startTime: {startTime} [Race.RaceStartTime: {Race.RaceStartTime}, Race.RaceStartTimestamp: {Race.RaceStartTimestamp}]");

            using (_instrumentation.Instrument(nameof(StartRace)))
            {
                lock(_lock)
                {
                    var previousState = CurrentRaceState;
                    // The previous state is captured before the state is switched to Running,
                    // because the branches below depend on it.
                    SetSessionState(RaceState.Running);

                    // Tracks whether anything other than the session state changed, so the session
                    // is only republished as a status change when needed.
                    var changed = false;
                    if (Race.GreenFlagTime == null)
                    {
                        if (startTimestamp.HasValue && startTime.HasValue)
                        {
                            Race.SetGreenFlagTime(startTimestamp.Value, startTime.Value);
                        }
                        else
                        {
                            var time = _systemTime.Now;
                            var ts = GetCurrentTimestamp().Item2;
                            Race.SetGreenFlagTime(ts.ToTimeStamp(MaxPrecision), time);
                        }

                        changed = true;
                    }

                    // The race status only moves to InProgress once a start timestamp exists; before
                    // the clock starts, only the session state changes.
                    if (Race.RaceStartTimestamp.HasValue)
                    {
                        Race.ChangeStatus(RaceStatus.InProgress);
                        SetStartTrackTemp(Race);
                        changed = true;
                    }
                    
                    // Reopens a finished session: slowdown passings are reactivated, the last-lap
                    // tracking is cleared, the timer goes to manual end mode and resumes, and the
                    // arrive-and-drive timer is disposed.
                    if (previousState == RaceState.ChequeredFlag || previousState == RaceState.Ended)
                    {
                        ReactivateSlowdownPassings();
                        _competitorsOnLastLap.Clear();
                        IsLastLap = false;
                        _sessionTimer.SwitchToManualEndMode();
                        _sessionTimer.Resume(false);
                        _arriveAndDriveTimer.SafeDispose();
                        Race.ChangeStatus(RaceStatus.InProgress);
                        changed = true;
                    }
                    else if (previousState == RaceState.RedFlag || previousState == RaceState.RedFlagFalseStart)
                    {
                        // The timer does not resume here; after a red flag it resumes on the next
                        // passing.
                        _resumeTimerOnNextPassing = true;
                    }

                    if (changed)
                    {
                        UpdateSession(Race, statusChanged: true);
                    }
                }
            }

            // In GreenFlag clock start mode the clock starts together with the race, but only when the
            // timer has no session start time yet; this runs outside the lock because
            // StartRaceClock takes it itself.
            if (_sessionTimingConfiguration.Value?.ClockStartMode == ClockStartMode.GreenFlag)
            {
                if (_sessionTimer.SessionStartTime == null)
                {
                    StartRaceClock(sessionId, null);
                }
            }
            
            return true;
        }

        /// <summary>
        /// Starting is idempotent: once the timer has started, the method returns true without
        /// changing anything. With no raw timestamp, the device's current time is used; a zero
        /// reading raises a warning but the clock still starts.
        /// </summary>
        public bool StartRaceClock(int sessionId, RawTimeStamp? rawTimeStamp)
        {
            if (_sessionTimer.IsStarted)
            {
                return true;
            }

            _logger.Info($"{nameof(StartRaceClock)}({sessionId}, {rawTimeStamp})");

            using (_instrumentation.Instrument(nameof(StartRaceClock)))
            {
                lock (_lock)
                {
                    if (Race == null)
                    {
                        return false;
                    }

                    if (sessionId != Race.Id)
                    {
                        return false;
                    }

                    _logger.Info($"Starting race clock for session {sessionId}, ts: {rawTimeStamp}");

                    // The wall-clock time is taken once so the timer, the race start time and the
                    // logged event all share the same value.
                    var dateTime = _systemTime.Now;
                    
                    TimeStamp ts;
                    if (rawTimeStamp != null)
                    {
                        ts = rawTimeStamp.Value.ToTimeStamp(MaxPrecision);
                    }
                    else
                    {
                        RawTimeStamp rts = GetCurrentTimestamp().Item2;
                        if (rts == RawTimeStamp.Zero)
                        {
                            _logger.Warn("Zero received from timing device");
                            _warnings.OnNext(new TimingWarning(sessionId, "Unable to get time from timing device.  Please check GPS clock sync"));
                        }
                        
                        ts = rts.ToTimeStamp(MaxPrecision);
                    }

                    // The timer is started before the race start time is stored and the event is
                    // logged, so all three hold the same values.
                    _sessionTimer.ManualStart(dateTime, ts);

                    // The same timestamp is passed as both the start timestamp and the third
                    // argument.
                    Race.SetRaceStartTime(ts, dateTime, ts);
                    _logger.Info($"Race.SetRaceStartTime called with {ts}, {dateTime}");
                    LogEvent(SessionEventType.SessionStart, ts, dateTime);

                    // When the race is already Running, StartRace is called again to move the
                    // status to InProgress now that a start timestamp exists. Otherwise only the
                    // session is republished.
                    if (CurrentRaceState == RaceState.Running)
                    {
                        // This runs inside _lock, and StartRace takes _lock again; the re-entrant
                        // lock allows that. The GreenFlag check at the end of StartRace only
                        // starts the clock if the timer has no session start time.
                        StartRace(Race.Id);
                    }
                    else
                    {
                        UpdateSession(Race, statusChanged: true);
                    }

                    _logger.Info($"End:{nameof(StartRaceClock)}({sessionId}, {rawTimeStamp})");

                    return true;
                }
            }
        }

        /// <summary>
        /// Only the session timer is reset. The race's green flag and start times are left as they
        /// are.
        /// </summary>
        public bool ResetRaceClock(int sessionId)
        {
            _logger.Info($"Resetting race clock for session {sessionId}");

            using (_instrumentation.Instrument(nameof(ResetRaceClock)))
            {
                lock (_lock)
                {
                    if (Race == null)
                    {
                        return false;
                    }

                    if (sessionId != Race.Id)
                    {
                        return false;
                    }

                    _sessionTimer.Reset();
                    return true;
                }
            }
        }

        /// <summary>
        /// Delegates to the overload with isReopening false, inside the instrumentation scope, and
        /// returns its result.
        /// </summary>
        public bool EndRace(int sessionId)
        {
            _logger.Info($"Ending race for session {sessionId}");
            using (_instrumentation.Instrument(nameof(EndRace)))
            {
                return EndRace(sessionId, isReopening: false);
            }
        }
    }
}
