/*
 * Persists passing changes, drives the race through its start, first-finisher and end transitions,
 * and records session events, all against the engine's currently loaded `Race`. `SetFirstPassing`,
 * `SetFirstFinisher` and `EndRace` change the race status or state, push it through
 * `UpdateSession`/`SetSessionState`, and log a `SessionEvent` through `LogEvent`. The passing and
 * lap changes that `Race` returns are saved through `UpdatePassings` and announced on subjects.
 * `EndRace` decides between the Ended and ChequeredFlag states and, for arrive-and-drive events
 * run as separate sessions, starts a one-second countdown that closes this session and opens the
 * next. `_lock`, `IsLastLap` and `_competitorsOnLastLap` are shared with the rest of the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ObriNo.Core;
using ObriNo.Core.Infrastructure.Logging;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Model;
using NullableBoolExtensions = ObriNo.Core.Extensions.NullableBoolExtensions;
using IDisposableExtensions = ObriNo.Core.Extensions.IDisposableExtensions;
using System.Reactive.Concurrency;
using System.Security.Principal;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.Reports;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RaceManagement.Timing.Engine
{
    public partial class TimingEngine : ITimingEngine, IDisposable
    {
        /// <summary>
        /// Writes inserts, then updates, then deletes in one `ExecuteTxn` call, and raises
        /// notifications only once that call has returned. Null arguments count as empty.
        /// </summary>
        private void UpdatePassings(IEnumerable<Passing> modifiedPassings, IEnumerable<Passing> newPassings = null,
            IEnumerable<Passing> deletedPassings = null)
        {
            // Each sequence is materialised once so that the instrumentation text, the transaction
            // and the error-message lambda all see the same items without re-running a caller's
            // query.
            var modifiedPassingsList = (modifiedPassings ?? Enumerable.Empty<Passing>()).ToList();
            var newPassingsList = (newPassings ?? Enumerable.Empty<Passing>()).ToList();
            var deletedPassingsList = (deletedPassings ?? Enumerable.Empty<Passing>()).ToList();
            
            using (_instrumentation.Instrument("UpdatePassings", () => $"{newPassingsList.Count} new, {modifiedPassingsList.Count} modified, {deletedPassingsList.Count} deleted"))
            {
                // With nothing to write, no transaction is opened and nothing is published.
                if (!modifiedPassingsList.Any() && !newPassingsList.Any() && !deletedPassingsList.Any())
                {
                    return;
                }
                
                var anyModified = modifiedPassingsList.Count > 0;

                this.ExecuteTxn(ses =>
                    {
                        foreach (var newPassing in newPassingsList)
                        {
                            ses.Insert(newPassing);
                        }

                        foreach (var modifiedPassing in modifiedPassingsList)
                        {
                            ses.Update(modifiedPassing);
                        }

                        foreach (var deletedPassing in deletedPassingsList)
                        {
                            ses.Delete(deletedPassing);
                        }

                        return Unit.Default;
                    }, () => $"Error updating passings new:["
                               + string.Join(",", newPassingsList.Select(p =>
                                   $"[tx:{p.Transponder}, ts:{p.PrimaryTimestamp.Item1}, loop:{p.Loop.Name}, sid:{p.Session?.Id ?? 0}, rc:{p.RaceCompetitor?.Id ?? 0}]")) 
                               + "], modified:[" 
                               + string.Join(",", modifiedPassingsList.Select(p =>  $"[id:{p.Id}, tx:{p.Transponder}, ts:{p.PrimaryTimestamp.Item1}, loop:{p.Loop.Name}, sid:{p.Session?.Id ?? 0}, rc:{p.RaceCompetitor?.Id ?? 0}]")) + "]", 20);

                // Each new passing is published on its own with the flag set to true, modified
                // passings are published as one batch, and deleted passings raise no notification
                // here.
                foreach (var passing in newPassingsList)
                {
                    this._passingAdded.OnNext(Tuple.Create(passing, true));
                }

                if (anyModified)
                {
                    _passingsModified.OnNext(modifiedPassingsList);
                }
            }
        }
        
        /// <summary>
        /// Returns the passings and laps that `Race.SetRaceStartTime` changes, or empty collections
        /// if the session timer lacks a start time or start timestamp.
        /// </summary>
        private (IEnumerable<Passing> Modified, IReadOnlyCollection<Lap> NewLaps) SetFirstPassing(
            TimeStamp passingTimestamp, DateTime passingTime, bool isRestart)
        {
            using (_instrumentation.Instrument("SetFirstPassing"))
            {
                var modified = Enumerable.Empty<Passing>();
                IReadOnlyCollection<Lap> laps = Array.Empty<Lap>();
                
                // If the clock start mode is "on first passing", set the start time
                // based on the timestamp of the first passing.
                if (this._sessionTimingConfiguration.Value.ClockStartMode == ClockStartMode.FirstPassingReceived)
                {
                    // A timer that is already running only has its start moved to this passing.
                    // Otherwise it is started here.
                    if (this._sessionTimer.SessionStartTime.HasValue)
                    {
                        this._sessionTimer.UpdateStartTimestamp(passingTime, passingTimestamp);
                    }
                    else
                    {
                        this._sessionTimer.Start(passingTime, passingTimestamp);
                    }
                }

                // The race start is recomputed only when both timer values exist. In other clock
                // modes the timer may still be unstarted, and then no passings or laps change.
                if (this._sessionTimer.SessionStartTimestamp.HasValue)
                {
                    if (this._sessionTimer.SessionStartTime.HasValue)
                    {
                        (modified, laps) = Race.SetRaceStartTime(this._sessionTimer.SessionStartTimestamp.Value,
                            this._sessionTimer.SessionStartTime.Value, passingTimestamp);
                    }
                }

                // These steps run whatever the clock mode, so a restart also sets InProgress and
                // records the start track temperature again.
                Race.ChangeStatus(RaceStatus.InProgress);
                SetStartTrackTemp(Race);
                UpdateSession(Race, statusChanged: true);

                // A restart does not log a second SessionStart event.
                if (!isRestart)
                {
                    if (this._sessionTimer.SessionStartTime.HasValue)
                    {
                        LogEvent(SessionEventType.SessionStart, passingTimestamp, passingTime);
                    }
                }

                return (modified, laps);
            }
        }

        /// <summary>
        /// A red-flagged race keeps RedFlag status. Any other status becomes Finished. The
        /// ChequeredFlag event takes the finisher's own timestamp and time.
        /// </summary>
        private (IEnumerable<Passing> Modified, IReadOnlyCollection<Lap> LapsCompleted) SetFirstFinisher(Passing passing)
        {
            using (_instrumentation.Instrument("SetFirstFinisher"))
            {
                var result = Race.SetFirstFinisher(passing);

                Race.ChangeStatus(Race.Status == RaceStatus.RedFlag ? RaceStatus.RedFlag : RaceStatus.Finished);
                UpdateSession(Race, statusChanged: true);
                LogEvent(SessionEventType.ChequeredFlag, passing.PrimaryTimestamp.Item1, passing.Time);

                return result;
            }
        }

        /// <summary>
        /// `IsLastLap` is cleared and the passings and laps returned by `Race` are saved and
        /// announced while `_lock` is held. The results-changed notification is raised after the
        /// lock is released.
        /// </summary>
        private void ReactivateSlowdownPassings()
        {
            using (_instrumentation.Instrument("ReactivateSlowdownPassings"))
            {
                lock (this._lock)
                {
                    IsLastLap = false;

                    (var deletedSlowPassings, var deletedLaps) = Race.ReactivateSlowdownPassings();

                    this.UpdatePassings(deletedSlowPassings);
                    this.NotifyLapsChanged(deletedLaps);
                }

                OnResultsChanged();
            }
        }
        
        /// <summary>
        /// Returns false when no race is loaded, when the id does not match, or when `Race` has no
        /// current result. It returns true in every other case, including a reopening.
        /// </summary>
        private bool EndRace(int sessionId, bool isReopening)
        {
            if (Race == null || Race.Id != sessionId)
            {
                return false;
            }

            using (_instrumentation.Instrument("EndRace"))
            {
                lock (_lock)
                {
                    // The last-lap flag and set are reset before any early return, so a call that
                    // finds no result still leaves them in this state.
                    IsLastLap = true;
                    _competitorsOnLastLap.Clear();

                    var currentResultValue = Race.GetCurrentResult();

                    if (currentResultValue == null)
                    {
                        return false;
                    }

                    var currentResult = currentResultValue.Value.Result;

                    // There are three cases. An empty field uses the current clock reading from
                    // the timing loop, or null when there is no loop. A race uses the leader's
                    // last lap. A lap-limited session uses the earliest last lap among those with
                    // at least `Duration.Laps`, so with Laps = 10 the first competitor to reach 10
                    // laps sets the flag.
                    System.Nullable<TimeStamp> WorkOutChequeredFlagTimeStamp()
                    {
                        if (currentResult.Count == 0)
                        {
                            // No cars in session
                            var (loop, rawTimestamp) = this.GetCurrentTimestamp();

                            if (loop == null)
                            {
                                return null;
                            }

                            return rawTimestamp.ToTimeStamp(Race.MaxPrecision);
                        }

                        if (Race.SessionType.IsRace)
                        {
                            // The leader has completed his last lap.
                            return currentResult[0].LastLapTimestamp;
                        }

                        // Otherwise, the first driver to complete the distance.
                        return currentResult.Where(x => x.AdjustedLaps >= Duration.Laps)
                            .OrderBy(x => x.LastLapTimestamp).Select(x => x.LastLapTimestamp)
                            .FirstOrDefault();
                    }

                    var allFinished = true;

                    EndYellowFlag();

                    // `Duration.Laps` is read inside the local function only on this path, where a
                    // non-race session is known to have a lap-based `Duration`.
                    if (Race.SessionType.IsRace || (Duration != null && Duration.Units == SessionDuration.Unit.Laps))
                    {
                        Race.ChequeredFlagTimestamp = WorkOutChequeredFlagTimeStamp();

                        foreach (var competitorInfo in currentResult)
                        {
                            // Anyone whose last lap came at or after the flag has finished and is
                            // added to the last-lap set.
                            if (competitorInfo.LastLapTimestamp >= Race.ChequeredFlagTimestamp)
                            {
                                // Competitor has completed the distance / success criteria
                                var transponderId = GetTransponderId(competitorInfo.Transponder);

                                // `GetTransponderId` returns 0 only for transponder number 0, so
                                // only competitors without a transponder are left out of the set.
                                if (transponderId > 0)
                                {
                                    _competitorsOnLastLap.Add(transponderId);
                                }

                                continue;
                            }

                            // A competitor who has not finished keeps the session open only if
                            // within 1.5 of the leader's last lap time. For example, a leader at
                            // 600s race time with a 60s last lap gives a cut-off of 510s. A
                            // competitor at 530s keeps `allFinished` false, while one at 500s does
                            // not. Red-flag states skip this check entirely.
                            if (CurrentRaceState != RaceState.RedFlag && CurrentRaceState != RaceState.RedFlagFalseStart && competitorInfo.RaceTime >
                                (currentResult[0].RaceTime - (currentResult[0].LastLaptime * 1.5)))
                            {
                                allFinished = false;
                            }
                        }
                    }
                    else if (this.Event == null || !this.Event.IsArriveAndDriveEvent)
                    {
                        Race.ChequeredFlagTimestamp = null;
                        IsLastLap = true;
                        allFinished = false;
                    }

                    // Separate-session events are set to Ended even while competitors are still
                    // running.
                    var state = (allFinished || (NullableBoolExtensions.IsTrue(this.Event?.RunSeparateSessions))) ? RaceState.Ended : RaceState.ChequeredFlag;
                    SetSessionState(state);

                    // When a session is reopened, the state is recalculated but no ChequeredFlag event
                    // is logged and no countdown or finish is triggered.
                    if (!isReopening)
                    {
                        LogEvent(SessionEventType.ChequeredFlag);

                        // The race id and event are captured so that the countdown acts on the
                        // session ended here even if `Race` is replaced before it fires.
                        if (this._arriveAndDriveState == ArriveAndDriveState.Running &&
                            (NullableBoolExtensions.IsTrue(this.Event?.RunSeparateSessions)))
                        {
                            this._arriveAndDriveTimer.SafeDispose();
                            _forceNextArriveAndDriveSession = false;
                            var sessionInfo = Tuple.Create(Race.Id, Event);

                            // The default is 90 seconds. The cast drops fractions, so 90.7s
                            // becomes 90.
                            TimeSpan delay = Event.DelayBetweenSessions ?? TimeSpan.FromSeconds(90);
                                
                            int delayInSeconds = (int) (delay.TotalSeconds);

                            // `Interval` emits 0, 1, 2 and so on, and `TakeWhile` stops after
                            // `delayInSeconds` or on disposal. With 90, tick 0 publishes 90
                            // remaining and tick 89 publishes 1. Tick 90, or any tick after
                            // `_forceNextArriveAndDriveSession` is set, switches sessions.
                            this._arriveAndDriveTimer = Observable.Interval(TimeSpan.FromSeconds(1))
                                .TakeWhile(x => x <= delayInSeconds && !this._disposed)
                                .ObserveOn(this._scheduler)
                                .Subscribe(x =>
                            {
                                if (x == delayInSeconds || _forceNextArriveAndDriveSession)
                                {
                                    var evt = sessionInfo.Item2;

                                    if (evt != null && NullableBoolExtensions.IsTrue(evt.RunSeparateSessions))
                                    {
                                        // Close off the existing session
                                        if (sessionInfo.Item1 > 0 && Race?.Id == sessionInfo.Item1)
                                        {
                                            SetSessionAsFinished();
                                        }

                                        if (evt.AutoPrintLaptimes)
                                        {
                                            // Printing runs on the thread pool so the scheduler
                                            // callback does not wait for it.
                                            Task.Run(() => PrintCompetitorResult(sessionInfo.Item1, new int[] { },
                                                1));
                                        }

                                        if (evt.AutoPrintResult)
                                        {
                                            Task.Run(() => PrintResult(sessionInfo.Item1, 1, "EndRace"));
                                        }
                                    }

                                    // Switch on the ArriveAndDrive timer for the next session
                                    if (Race != null && Race.Id == sessionInfo.Item1)
                                    {
                                        this.StartArriveAndDriveSession(evt?.Id);
                                    }

                                    this._arriveAndDriveTimer.SafeDispose();
                                }
                                else
                                {
                                    _nextSessionCountdown.OnNext(Tuple.Create(sessionInfo.Item1,
                                        delayInSeconds - x));
                                }
                            });
                        }
                        else if (allFinished)
                        {
                            // Outside the arrive-and-drive countdown, a fully finished field is
                            // closed at once and the session timer is stopped at the current
                            // system time.
                            SetSessionAsFinished();
                            this._allFinished = true;
                            this._sessionTimer.Stop(this._systemTime.Now);
                        }

                        OnResultsChanged();
                    }

                    return true;
                }
            }
        }
        
        /// <summary>
        /// Loads the race's events ordered by time. An event with the same type and time is
        /// returned unchanged. Otherwise the latest event is updated if it has the same type, and a
        /// new event is inserted if it does not.
        /// </summary>
        private SessionEvent LogEvent(SessionEventType eventType, TimeStamp? timestamp = null, DateTime? eventTime = null)
        {
            using (_instrumentation.Instrument("LogEvent"))
            {
                var loggedEvent = this.ExecuteTxn(ses =>
                {
                    var events = ses.Query<SessionEvent>().Where(ev => ev.Session == Race).OrderBy(s => s.EventDateTime).ToList();
                    SessionEvent sessionEvent;
                    
                    if (eventTime != null)
                    {
                        sessionEvent = events.FirstOrDefault(ev =>
                            ev.Type == eventType && ev.EventDateTime == eventTime);

                        if (sessionEvent != null)
                        {
                            return sessionEvent;
                        }
                    }

                    // This in-place update applies only when a time or timestamp is supplied. A
                    // call with neither, such as `EndRace`'s ChequeredFlag, always inserts a new
                    // event.
                    if (events.Count > 0 && (eventTime != null || timestamp != null))
                    {
                        // Update any existing instance if required - 
                        var existing = events[events.Count - 1];

                        if (existing.Type == eventType)
                        {
                            if (eventTime != null)
                            {
                                existing.EventDateTime = eventTime.Value;
                            }

                            // The timestamp is overwritten even when only `eventTime` was given,
                            // leaving it null.
                            existing.Timestamp = timestamp;

                            ses.Update(existing);

                            this._sessionEventUpdated.OnNext(existing);

                            return existing;
                        }
                    }

                    // Without `eventTime`, the event is stamped with the current system time.
                    sessionEvent = new SessionEvent
                    {
                        Session = Race,
                        EventDateTime = eventTime ?? _systemTime.Now,
                        Type = eventType,
                        Timestamp = timestamp
                    };

                    ses.Insert(sessionEvent);

                    return sessionEvent;
                }, () => $"Error logging event ses:{Race?.Id ?? 0} [{Race?.Name ?? ""}] {eventType}", 3);

                // Returned events, including matched and updated ones, are published here as
                // added. Updated events are also published as updated.
                this._sessionEventAdded.OnNext(loggedEvent);

                return loggedEvent;
            }
        }
        
        /// <summary>
        /// Returns 0 for number 0, the transponder entity id when the long number is known, and
        /// otherwise the number itself.
        /// </summary>
        private int GetTransponderId(int transponderNumber)
        {
            using (_instrumentation.Instrument("GetTransponderId"))
            {
                if (transponderNumber == 0)
                {
                    return 0;
                }

                return this._transpondersByLongNumber.TryGetValue(transponderNumber, out var transponder)
                    ? transponder.Id
                    : transponderNumber;
            }
        }

        private void LogPassing(Loop loop, PassingRecord passing)
        {
            // Tab-separated debug line with one field per passing attribute.
            this._logger.DebugFormat("TX\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", loop, passing.PassingNumber,
                passing.TransponderNumber, passing.RawTimestamp, passing.Hits, passing.Signal, passing.LowBattery);
        }

        private void LogSessionChanged(Session session)
        {
            // A null session means the engine has unloaded its session.
            if (session == null)
            {
                this._logger.DebugFormat("Session unloaded");
                return;
            }

            this._logger.DebugFormat("Session\t{0}\t{1}\t{2}\t{3}\t{4}", session.Event.Id, session.Event.Name,
                session.Id, session.Number, session.Name);
        }
        
        private void LogSessionStateChanged(int sessionId, RaceState state)
        {
            this._logger.InfoFormat("Session {0} State {1}",  sessionId, state);
        }

        /// <summary>
        /// Groups racing competitors that have a nonzero transponder by long number and keeps
        /// numbers shared by more than one of them. Entries without an `EventCompetitor` are
        /// dropped from each value, so a value can hold fewer than two items or none. The values
        /// are lazy and are evaluated on enumeration.
        /// </summary>
        private IDictionary<int, IEnumerable<EventCompetitor>> GetDuplicateTransponders(Session session)
        {
            using (_instrumentation.Instrument("GetDuplicateTransponders"))
            {
                return session.ActiveRaceCompetitors
                    .Where(rc => rc.IsRacing && rc.TransponderNumber > 0)
                    .Select(rc => new {tx = GetTransponderLongNumber(rc.TransponderNumber), rc = rc})
                    .GroupBy(a => a.tx, a => a.rc)
                    .Select(g => g)
                    .Where(g => g.Count() > 1)
                    .ToDictionary(x => x.Key, x => x.Where(c => c.EventCompetitor != null).Select(c => c.EventCompetitor));
            }
        }
        
        /// <summary>
        /// Joins the `MainSession` transaction when one is active and leaves commit to its owner.
        /// Otherwise it begins, commits and disposes its own transaction.
        /// </summary>
        private void UpdateCompetitor(RaceCompetitor raceCompetitor)
        {
            using (_instrumentation.Instrument("UpdateCompetitor"))
            {
                var transaction = MainSession.Transaction;
                var shouldCommit = transaction != null && transaction.IsActive;

                try
                {
                    if (shouldCommit == false)
                    {
                        transaction = MainSession.BeginTransactionEx();
                    }

                    MainSession.SaveOrUpdate(raceCompetitor);

                    if (shouldCommit == false)
                    {
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so the caller gets no signal that the
                    // save did not happen.
                    _logger.Error("Unable to save RaceCompetitor update.", ex);
                }
                finally
                {
                    if (shouldCommit == false && transaction != null)
                    {
                        transaction.TryDispose(_logger);
                    }
                }
            }
        }
    }

}
