/*
 * Decides when a competitor's run is over, stores session weather, creates and starts
 * arrive-and-drive sessions, prints per-competitor and whole-session results, and handles bus
 * messages for the timing engine. Database work opens a fresh resolution context per call, with
 * the NHibernate session and transaction scoped inside it, and failures are logged rather than
 * rethrown. The message handlers come in CanHandle/Handle pairs: the predicate mostly only checks
 * `_disposed`, and the handler either forwards to another engine method or updates `Race` and
 * `_competitorTransponderMap` directly. Competitor detail changes are applied under `_lock`, and
 * `OnResultsChanged` is raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Reports;
using ObriNo.Reports.CompetitorResult;
using ObriNo.Reports.Result;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core;
using RaceManagement.Core.Data;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Timing.Engine.Messages;
using RaceManagement.Timing.Engine.Model;

namespace RaceManagement.Timing.Engine
{
    public partial class TimingEngine : ITimingEngine, IDisposable
    {
        /// <summary>
        /// Returns false while the run has not started or has no laps; otherwise an existing
        /// RunComplete flag or `_allFinished` wins. Lap bookings compare the lap count with the
        /// booked laps. Time and TimePlusLap bookings first compare raceTime with the booked time,
        /// then fall back to the session timer's total run time. Any other unit leaves the result
        /// false.
        /// </summary>
        private bool IsRunComplete(RaceCompetitor raceCompetitor, TimeStamp runStartTimestamp, TimeStamp raceTime, TimeStamp bestLaptime, int numberOfLaps)
        {
            using (_instrumentation.Instrument("IsRunComplete"))
            {
                // This check runs before the RunComplete flag, so a competitor flagged complete
                // but still on zero laps or an unset start reports false.
                if (runStartTimestamp == TimeStamp.Zero || numberOfLaps < 1) return false;
                if (raceCompetitor.RunComplete.IsTrue() || _allFinished) return true;
                var isRunComplete = false;
                switch (raceCompetitor.BookedDuration.Units)
                {
                    case SessionDuration.Unit.Laps:
                        isRunComplete = numberOfLaps >= raceCompetitor.BookedDuration.Laps;
                        break;
                    case SessionDuration.Unit.Time:
                    // TimePlusLap is judged on time alone in this method; the booked lap count
                    // plays no part.
                    case SessionDuration.Unit.TimePlusLap:
                        if (raceTime >= raceCompetitor.BookedDuration.ToTimeStamp()) isRunComplete = true;
                        else
                        {
                            var runTime = _sessionTimer.CalculateTotalRunTime(runStartTimestamp);
                            // Both conditions must hold. Example: booked 15:00, raceTime 14:00,
                            // best lap 0:30, runTime 15:10; run time is past the booking and 15:10
                            // - 14:00 = 70 s exceeds 2 × 30 s = 60 s, so the run counts as
                            // complete. With runTime 14:50 it would not, since that is still under
                            // the booked time.
                            if (runTime >= raceCompetitor.BookedDuration.ToTimeStamp() && runTime - raceTime > bestLaptime * 2) isRunComplete = true;
                        }
                        break;
                }

                return isRunComplete;
            }
        }

        /// <summary>
        /// Does nothing without a current Race. The in-memory Race is changed before the database
        /// write, so if the write fails it keeps the new status while the stored row does not.
        /// </summary>
        private void SetSessionWeather(WeatherStatus status)
        {
            using (_instrumentation.Instrument("SetSessionWeather"))
            {
                if (Race == null) return;
                Race.WeatherStatus = status;
                using (var context = _serviceLocator.CreateResolutionContext())
                using (var session = context.Resolve<IStatelessSession>())
                using (var tx = session.BeginTransactionEx("SetSessionWeather"))
                {
                    try
                    {
                        // The row is loaded again by Race.Id through a stateless session, so the
                        // engine's own Race entity is not attached to this session.
                        var toUpdate = session.Get<Session>(Race.Id);
                        toUpdate.WeatherStatus = status;
                        session.Update(toUpdate);
                        tx.Commit();
                    }
                    catch (Exception e)
                    {
                        _logger.Error("unable to update session weather status.", e);
                    }
                }
            }
        }

        /// <summary>
        /// Returns (success, message, eventId). The event is the one given, or else today's
        /// arrive-and-drive event, or else a new one built from the arrive-and-drive settings. A
        /// practice session is added to it and saved, then the race is set and started. Any
        /// exception along the way gives (false, reason, -1).
        /// </summary>
        private Tuple<bool, string, int> StartArriveAndDriveSession(int? eventId)
        {
            int sessionId;
            using (_instrumentation.Instrument("StartArriveAndDriveSession"))
            {
                try
                {
                    using (var context = _serviceLocator.CreateResolutionContext())
                    using (var session = context.Resolve<ISession>())
                    using (var tx = session.BeginTransactionEx("StartArriveAndDriveSession"))
                    {
                        var evt = eventId.HasValue
                            ? session.Get<Event>(eventId.Value)
                            : session.QueryOver<Event>()
                                .WhereRestrictionOn(e => e.Date)
                                .IsBetween(DateTime.Today.Date)
                                .And(DateTime.Today.Date.AddDays(1).AddSeconds(-1).Date)
                                .Where(e => e.IsArriveAndDriveEvent)
                                .SingleOrDefault();

                        // A new event takes its promoter and track from `_arriveAndDriveSettings`
                        // and copies the promoter's default officials.
                        if (evt == null)
                        {
                            var promoter = session.Load<Promoter>(_arriveAndDriveSettings.PromoterId);
                            evt = new Event
                            {
                                Date = DateTime.Today.Date,
                                EndDate = DateTime.Today.Date,
                                Name = $"{DateTime.Today:dd-MM-yyyy} Arrive and Drive",
                                IsArriveAndDriveEvent = true,
                                Promoter = promoter,
                                Track = session.Load<Track>(_arriveAndDriveSettings.TrackId),
                                CompetitorType = EventCompetitorType.Individual,
                                CreatedDateTime = _systemTime.UtcNow
                            };
                            evt.SetEventOfficials(promoter.DefaultOfficials);
                            session.Save(evt);
                        }

                        _arriveAndDriveTimer.SafeDispose();

                        // The number follows the event's current session count. Example: three
                        // existing sessions give number 4 and a name such as "14:05 - Session 4".
                        // A duration is only set when the event runs separate sessions; it falls
                        // back to 15 minutes when the event has no default.
                        var sessionNumber = evt.Sessions.Count() + 1;
                        var runDuration = evt.DefaultRunDuration ?? SessionDuration.WithTime(15.Minutes());

                        var newSession = new Session
                        {
                            Name = $"{DateTime.Now:HH:mm} - Session {sessionNumber}",
                            Number = sessionNumber,
                            AutoAssignTx = true,
                            Track = evt.Track,
                            Duration = evt.RunSeparateSessions.IsTrue() ? runDuration : null,
                            ScheduledStartTime = DateTime.Now,
                            PublishLiveResults = true,
                            SessionType = session.Load<SessionTypeBase>((int)ObriNo.Core.Enums.SessionType.Practice)
                        };

                        evt.AddSession(newSession);
                        session.Save(newSession);
                        tx.Commit();

                        // Overwrites the parameter so that SetRace and the success tuple use the
                        // resolved event's id even when null was passed.
                        eventId = evt.Id;
                        sessionId = newSession.Id;
                    }

                    // Runs only after the transaction has committed and its context is disposed,
                    // so the new session already has its id. An exception thrown here still
                    // returns a failure tuple, even though the event and session stay saved.
                    SetRace(eventId.Value, sessionId, true, e => _logger.Error($"Error starting arrive and drive session ({sessionId}) for event {eventId}: " + e));
                    StartRace(sessionId);
                }
                catch (Exception e)
                {
                    _logger.Error("Unable to create new arrive and drive session.", e);
                    return new Tuple<bool, string, int>(false, "Unable to create new arrive and drive session - " + e.Message, -1);
                }
            }

            // On success the third item is the event id, not the new session id.
            return new Tuple<bool, string, int>(true, string.Empty, eventId.Value);
        }

        /// <summary>
        /// Prints one copy of the result for a single competitor.
        /// </summary>
        private void PrintRunResult(int sessionId, RaceCompetitor competitor)
        {
            using (_instrumentation.Instrument("PrintRunResult"))
            {
                PrintCompetitorResult(sessionId, new[] { competitor.Id }, 1);
            }
        }

        /// <summary>
        /// Runs under `_lock`. An empty id array means every active competitor in the session. The
        /// report goes to every printer marked default, and it is only printed when PrepareDocument
        /// returns true; otherwise an error is logged.
        /// </summary>
        private void PrintCompetitorResult(int sessionId, int[] raceCompetitorIds, short numberOfCopies)
        {

            using (_instrumentation.Instrument("PrintCompetitorResult"))
            {

                lock (_lock)
                {
                    try
                    {
                        using (var context = _serviceLocator.CreateResolutionContext())
                        using (var session = context.Resolve<IReadOnlySession>())
                        {
                            var s = session.LoadSessionWithPassings(sessionId);
                            // The parameter itself is replaced, so the error log in the catch
                            // shows the resolved ids when a later step fails.
                            if (raceCompetitorIds.Length == 0)
                                raceCompetitorIds = s.ActiveRaceCompetitors.Select(rc => rc.Id).ToArray();
                            var report = new CompetitorResultReport(_printProcessor, s.Event, new List<Session> { s }, false, CompetitorResultSort.Position, raceCompetitorIds: raceCompetitorIds);
                            var result = report.PrepareDocument();
                            var printers = session.QueryOver<Printer>().Where(x => x.IsDefault).List().Select(p => new PrinterInfo { Printer = p, NumberOfCopies = numberOfCopies }).ToList();
                            if (result)
                            {
                                report.Print(printers);

                                _logger.Info($"Auto printer competitor results for session {sessionId} to printers [{string.Join(", ", printers.Select(p => p.Printer.FriendlyName))}]");
                            }
                            else
                            {
                                _logger.Error($"PrepareDocument returned false when auto printing competitor result for session {sessionId}, printers [{string.Join(",", printers.Select(p => p.Printer.FriendlyName))}]");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Unable to print competitor result for session {sessionId}, RaceCompetitors:[{string.Join(",", raceCompetitorIds)}].", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Prints the whole session result to the default printers. Confirmed results are used when
        /// any exist; otherwise a temporary result is built from the loaded session. The session's
        /// specific driver notifications are passed to the report along with the results.
        /// </summary>
        private void PrintResult(int sessionId, short numberOfCopies, string caller)
        {
            using (_instrumentation.Instrument("PrintResult"))
            {
                try
                {
                    using (var context = _serviceLocator.CreateResolutionContext())
                    using (var session = context.Resolve<IReadOnlySession>())
                    {
                        var s = session.LoadSessionsWithResults(new[] { sessionId }).FirstOrDefault();
                        // ToList runs the query while the read-only session is still open, before
                        // the report reads the notifications.
                        var sNds = session.Query<SpecificDriverNotification>().Where(n => n.Session.Id == sessionId).ToList().AsEnumerable();
                        var sRes = !s.ConfirmedResults.Any()
                            ? s.GetTemporaryResult(false, Enumerable.Empty<ConfirmedResult>())
                            : s.ConfirmedResults;
                        var cfRes = new Dictionary<Session, Tuple<IEnumerable<ConfirmedResult>, IEnumerable<SpecificDriverNotification>>>
                        {
                            { s, new Tuple<IEnumerable<ConfirmedResult>, IEnumerable<SpecificDriverNotification>>(sRes, sNds) }
                        };
                        var report = new ResultReport(_printProcessor, cfRes, false, false, null, logger: _logger);
                        report.PrepareDocument();
                        var printers = session.QueryOver<Printer>().Where(x => x.IsDefault).List().Select(p => new PrinterInfo { Printer = p, NumberOfCopies = numberOfCopies });
                        report.Print(printers);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Unable to print result for session {sessionId}.", ex);
                }
            }
        }

        #region Message Handlers

        /// <summary>
        /// Each CanHandle predicate stops its message from being handled once the engine is
        /// disposed.
        /// </summary>
        private bool CanHandleDuration(Duration x) => !_disposed;

        private void HandleDuration(Duration x) => CurrentDuration = x;

        private bool CanHandleRaceTime(RaceTimeArgs x) => !_disposed;

        private void HandleRaceTime(RaceTimeArgs x) => OnSessionTimeChanged(x.TotalElapsedTime, x.ElapsedRunningTime);

        /// <summary>
        /// A race-end message is acted on only while the state is Running; in any other state it is
        /// ignored.
        /// </summary>
        private bool CanHandleRaceEnd(Unit x) => CurrentRaceState == RaceState.Running && !_disposed;

        private void HandleRaceEnd(Unit x)
        {
            if (Race != null)
            {
                EndRace(Race.Id, false);
            }
        }

        private bool CanHandleCompetitorDetailsChanged(CompetitorDetailsChanged x) => !_disposed;

        /// <summary>
        /// Makes two passes. First it refreshes, from the database, every mapped competitor whose
        /// event competitor matches the message. Then, for the matching competitors in Race, it
        /// refreshes them, overwrites the competitor fields with the message values and reconciles
        /// their transponder entries. Results-changed is raised only if at least one competitor
        /// matched.
        /// </summary>
        private void HandleCompetitorDetailsChanged(CompetitorDetailsChanged msg)
        {
            const string logFormat = "Error handling CompetitorDetailsChanged";
            _logger.InfoFormat("Handling CompetitorDetailsChanged for EventCompetitor {0}", msg.EventCompetitorId);
            var updated = false;

            lock (_lock)
            {
                try
                {
                    // ToList takes a snapshot of the matching map values before the refresh calls
                    // run.
                    foreach (var rc in _competitorTransponderMap.Values.Where(rc => rc.EventCompetitor.Id == msg.EventCompetitorId).ToList())
                    {
                        MainSession.Refresh(rc, LockMode.Read);
                        MainSession.Refresh(rc.EventCompetitor, LockMode.Read);
                        MainSession.Refresh(rc.EventCompetitor.Competitor, LockMode.Read);
                        updated = true;
                    }

                    if (Race != null)
                    {
                        foreach (var rc in Race.RaceCompetitors.Where((RaceCompetitor rc) => rc.EventCompetitor.Id == msg.EventCompetitorId).AsEnumerable())
                        {
                            MainSession.Refresh(rc, LockMode.Read);
                            MainSession.Refresh(rc.EventCompetitor, LockMode.Read);
                            MainSession.Refresh(rc.EventCompetitor.Competitor, LockMode.Read);
                            // These values come from the message and replace what the refresh just
                            // loaded, but only on the in-memory entities; nothing here saves them.
                            rc.EventCompetitor.Competitor.Name = msg.NewName;
                            rc.EventCompetitor.Competitor.Number = msg.NewNumber;
                            rc.EventCompetitor.Competitor.SubClass = msg.NewSubClass;
                            rc.EventCompetitor.IsRacing = msg.NewIsRacing;
                            rc.EventCompetitor.IsNovice = msg.NewIsNovice;
                            rc.EventCompetitor.Competitor.HideOnResults = msg.NewHideOnResults;
                            rc.EventCompetitor.Competitor.ResultsNickname = msg.NewNickname;

                            // Collects the transponder keys currently mapped to this race
                            // competitor. They are compared with the competitor's actual
                            // transponders to find which keys to drop.
                            var staleTransponders = new List<int>(_competitorTransponderMap.Where((KeyValuePair<int, RaceCompetitor> kv) => kv.Value.Id == rc.Id).Select((KeyValuePair<int, RaceCompetitor> kv) => kv.Key));
                            // When karts are assigned, their transponders take over. Example:
                            // mapped keys {101, 102} and kart transponders {102, 103}; 101 is
                            // removed, and 102 and 103 are mapped to this competitor.
                            if (rc.Karts.Any())
                            {
                                foreach (Kart kart in rc.Karts)
                                {
                                    staleTransponders.Remove(kart.TransponderNumber);
                                }

                                foreach (int t in staleTransponders)
                                {
                                    _competitorTransponderMap.Remove(t);
                                }
                                foreach (Kart kart in rc.Karts)
                                {
                                    _competitorTransponderMap[kart.TransponderNumber] = rc;
                                }
                            }
                            else
                            {
                                // Without karts, the candidates are the temporary transponder, the
                                // event competitor's transponder and any additional transponders.
                                // Null entries are dropped and the rest go through
                                // GetTransponderId.
                                var rcTransponders = new[]
                                {
                                    rc.TempTransponder,
                                    rc.EventCompetitor.TransponderNumber
                                }
                                .Concat(
                                    rc.EventCompetitor.AdditionalTransponders.Select<AdditionalTransponder, int?>((AdditionalTransponder x) => x.TransponderId)
                                )
                                .Where((int? x) => x.HasValue)
                                .Select(t => GetTransponderId(t.Value));

                                var activeTransponders = new HashSet<int>(rcTransponders);
                                // Despite the name, this holds the active transponders that are
                                // not yet mapped, i.e. the new ones. Example: mapped {5, 6} and
                                // active {6, 7}; 7 is added and 5 lands in tReset, while 6 is left
                                // untouched.
                                var inactiveTransponders = activeTransponders.Except(staleTransponders).ToList();
                                var tReset = staleTransponders.Except(activeTransponders).ToList();
                                foreach (var it in tReset)
                                {
                                    _competitorTransponderMap.Remove(it);
                                }
                                foreach (var a in inactiveTransponders)
                                {
                                    _competitorTransponderMap[a] = rc;

                                    // A competitor already in the latest result keeps its lap data and only has its mapping updated.
                                    if (!(LatestResult?.Result?.Any((CompetitorInfo result) => result.RaceCompetitorId == rc.Id) ?? false)) AddCompetitorMapping(rc, a, false);
                                    else
                                    {
                                        // The existing mapping is updated using the transponder's
                                        // long number rather than the short key.
                                        var longNum = GetTransponderLongNumber(a);
                                        UpdateMapping(rc, longNum);
                                    }
                                }
                            }

                            updated = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(logFormat, ex);
                }
            }

            // Called after the lock is released, and only when some competitor was actually
            // refreshed.
            if (updated) OnResultsChanged();
        }

        private bool CanHandleLapAdjustmentChanged(RaceCompetitorLapAdjustmentChanged x) => !_disposed;

        /// <summary>
        /// Sets the adjustment only on an active competitor with the given id. Results-changed
        /// fires whenever a Race exists, even if no competitor matched.
        /// </summary>
        private void HandleLapAdjustmentChanged(RaceCompetitorLapAdjustmentChanged msg)
        {
            if (Race != null)
            {
                var rc = Race.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == msg.RaceCompetitorId);
                if (rc != null)
                {
                    rc.LapAdjustment = msg.NewLapAdjustment;
                }

                OnResultsChanged();
            }
        }

        private bool CanHandleKartAssignment(KartAssignmentMessage x) => !_disposed;

        /// <summary>
        /// Messages for any session other than the current race are ignored. Only the kart ids are
        /// passed on.
        /// </summary>
        private void HandleKartAssignment(KartAssignmentMessage msg)
        {
            if (Race == null || Race.Id != msg.SessionId)
                return;

            AddCompetitorKartMapping(msg.RaceCompetitorId, msg.AssignedKarts.Select(x => x.KartId).ToArray());

        }

        /// <summary>
        /// These handlers pass the message fields straight to the engine's own change methods,
        /// which do the real work.
        /// </summary>
        private bool CanHandleTransponderMapChanged(TransponderMapChanged x) => !_disposed;

        private void HandleTransponderMapChanged(TransponderMapChanged msg) => OnTransponderMapUpdated(msg.KartNumber, msg.TransponderId);

        private bool CanHandleRaceGridChanged(RaceGridChanged x) => !_disposed;

        private void HandleRaceGridChanged(RaceGridChanged msg) => OnGridChanged(msg.SessionId);

        private bool CanHandleSessionChanged(SessionChanged x) => !_disposed;

        private void HandleSessionChanged(SessionChanged msg) => OnSessionChanged(msg.SessionId);

        private bool CanHandleKartTransponderChanged(KartTransponderChanged x) => !_disposed;

        private void HandleKartTransponderChanged(KartTransponderChanged msg) => OnKartTransponderChanged(msg.Kart, msg.OldTransponder, msg.NewTransponder);

        /// <summary>
        /// Same disposal gate as the other message predicates.
        /// </summary>
        private bool CanHandleTransponderChanged(TransponderChanged x) => !_disposed;

        #endregion
    }
}
