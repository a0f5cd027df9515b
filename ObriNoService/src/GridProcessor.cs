/*
 * Turns session status changes, confirmed-result changes and grid changes from the messenger into
 * actions on one blocking queue, which a single background loop runs one at a time. When a
 * session's results are confirmed and its event's promoter auto-confirms or the event is a
 * championship event, it builds grids for dependent sessions, fills repechages from the confirmed
 * results and bumps grid versions whose hash changed, all in one transaction. After commit it
 * announces the grids and may print them. A grid change re-syncs not-started sessions that follow
 * that session's grid, then announces the added competitors and new grids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Extensions;
using ObriNo.Reports;
using ObriNo.Reports.Extensions;
using ObriNo.Reports.Grid;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Messages;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Messages;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using PrinterInfo = RaceManagement.Core.PrinterInfo;

namespace ObriNoService
{
    /// <summary>
    /// Handlers run only on the queue consumer, never on the messenger's thread, so two handlers
    /// never touch the database at once.
    /// </summary>
    public class GridProcessor : IGridProcessor, IDisposable
    {
        private readonly IMessenger _messenger;
        private readonly IServiceLocator _serviceLocator;
        private readonly ILogger _logger;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// Holds the three messenger subscriptions so Dispose can release them.
        /// </summary>
        private readonly List<IDisposable> _disposables;
        private readonly CancellationTokenSource _cancellation;
        /// <summary>
        /// FIFO queue filled from thread-pool observers and drained by the single consumer started
        /// in the constructor.
        /// </summary>
        private readonly BlockingCollection<Action> _queue;
        
        public GridProcessor(
            IMessenger messenger,
            IServiceLocator serviceLocator,
            ILogger logger)
        {
            _messenger = messenger;
            _serviceLocator = serviceLocator;
            _logger = logger;
            _queue = new BlockingCollection<Action>();
            _scheduler = ThreadPoolScheduler.Instance;
            // A ConfirmedResultChanged message is treated as a status change to ResultConfirmed,
            // so both message types take the same path through HandleSessionStateChange.
            _disposables = new List<IDisposable>
            {
                _messenger.Register<Messages.SessionStateChanged>()
                    .ObserveOn(_scheduler)
                    .Subscribe(m => OnSessionStateChanged(m.SessionId, m.Status)),
                _messenger.Register<ConfirmedResultChanged>()
                    .ObserveOn(_scheduler)
                    .Subscribe(m => OnSessionStateChanged(m.SessionId, RaceStatus.ResultConfirmed)),
                _messenger.Register<RaceGridChanged>()
                    .ObserveOn(_scheduler)
                    .Subscribe(m => OnSessionGridChanged(m)),
            };

            _cancellation = new CancellationTokenSource();
            
            // Only one consumer task is started, which is what keeps queued actions strictly
            // sequential.
            Task.Run(() => ProcessQueue(_cancellation.Token));
        }

        private void OnSessionStateChanged(int sessionId, RaceStatus status)
        {
            // The lambda captures the id and status by value, so the action does its work later on
            // the consumer thread with the values it was queued with.
            _queue.Add(() => HandleSessionStateChange(sessionId, status));
        }

        private void OnSessionGridChanged(RaceGridChanged m)
        {
            _queue.Add(() => HandleSessionGridChanged(m));
        }

        /// <summary>
        /// Loops until the token is cancelled. TryTake waits at most 1000 ms, so cancellation is
        /// noticed within about a second even when the queue is empty.
        /// </summary>
        private void ProcessQueue(CancellationToken ct)
        {
            while(!ct.IsCancellationRequested)
            {
                try
                {
                    // A false return means the wait timed out with nothing queued. Cancellation
                    // during the wait throws OperationCanceledException, which is swallowed, and
                    // the loop then exits on its condition.
                    if (_queue.TryTake(out var a, 1000, ct))
                    { 
                        // Any exception from a queued action is caught and logged here so one
                        // failing message does not stop the consumer.
                        a();
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    _logger.Error("Error processing grid queue item", ex);
                }
            }
        }

        /// <summary>
        /// Only ResultConfirmed leads to work; any other status is just logged. The outer catch
        /// logs failures with the session id and status, so they never reach the consumer loop.
        /// </summary>
        private void HandleSessionStateChange(int sessionId, RaceStatus status)
        {
            try
            {
                _logger.InfoFormat("Handling SessionStateChanged; sessionId {0}, Status: {1}", sessionId, status);

                if (status == RaceStatus.ResultConfirmed)
                {
                    using (var ctx = _serviceLocator.CreateResolutionContext())
                    using (var session = ctx.Resolve<ISession>())
                    {
                        // Declared outside the transaction because the list is used after commit
                        // for messages, logging and printing.
                        List<Session> nextSessions = new List<Session>();

                        using (var t = session.BeginTransactionEx("HandleSessionStateChange"))
                        {
                            var completeSession = session.Get<Session>(sessionId);
                            if (completeSession != null)
                            {
                                if (completeSession.Event.Promoter.AutoConfirmResults || completeSession.Event.EventType == EventType.ChampionshipEvent)
                                {
                                    var e = completeSession.Event;

                                    // Each session found uses only its first DependantSessions
                                    // entry. First throws when that list is empty, and the outer
                                    // catch then ends the handler before Commit.
                                    foreach (var s in e.FindDependantSessions(completeSession))
                                    {
                                        var ds = s.DependantSessions.First();

                                        var races = ds.GridType.BuildRaces(ds);
                                        var builder = ds.GridType.CreateSessionBuilder(ds, ds.GridTiebreak, ds.GridOption);
                                        // Item1 of the builder's result is the qualification list
                                        // that gets applied to the freshly built races.
                                        var qualifications = builder.BuildQualifications(e).Item1;

                                        builder.ApplyQualifications(qualifications, races);
                                                                   
                                        // Races are passed to CreateSessions in reverse order.
                                        // With races built as [A, B, C], sessions are created from
                                        // [C, B, A].
                                        nextSessions.AddRange(builder.CreateSessions(e, races.AsEnumerable().Reverse().ToList()));                                        
                                    }

                                    // Picks the not-started repechages fed by the completed
                                    // session that take a positive number of qualifiers. The match
                                    // is by reference to the entity loaded in this same NHibernate
                                    // session.
                                    var repechages = e.Sessions.Where(s => ReferenceEquals(s.Repechage, completeSession)
                                        && s.NumberToQualify != null
                                        && s.NumberToQualify > 0
                                        && s.Status == RaceStatus.NotStarted).ToList();

                                    foreach (var repechage in repechages)
                                    {
                                        var added = new List<RaceCompetitor>();

                                        // New qualifiers go after the current grid. With active
                                        // grid positions 1 to 6 the first one gets 7; an empty
                                        // grid starts at 0.
                                        short position = (short)(repechage.ActiveRaceCompetitors.Any() ? repechage.ActiveRaceCompetitors.Max(x => x.GridPosition) + 1 : 0);
                                        
                                        // Takes the first NumberToQualify non-null confirmed
                                        // results in their stored order. ToList runs the
                                        // projection once, so position++ hands out consecutive
                                        // slots. With NumberToQualify 3 and a highest position of
                                        // 6, the qualifiers get 7, 8 and 9.
                                        var qualifications = completeSession.ConfirmedResults.Where(x => !Equals(x, null)).Take((int)repechage.NumberToQualify.GetValueOrDefault()).Select(cr =>
                                        {
                                            var ec = cr.RaceCompetitor.EventCompetitor;
                                            return new Qualification(ec, position++, cr.Position.ToPosition() + " in " + completeSession.Name, Enumerable.Empty<string>(), cr.RaceCompetitor.Drivers, !cr.Finisher, !cr.Starter, cr.IsExcluded);
                                        }).ToList();


                                        foreach (var qualification in qualifications)
                                        {
                                            // AddToSession returns the race competitor it created,
                                            // and that is recorded so the clean-up below can tell
                                            // new entries from older ones.
                                            added.Add(qualification.AddToSession(repechage, qualification.Position));
                                            // The repechage is added once, when it gets at least
                                            // one qualifier.
                                            if (!nextSessions.Contains(repechage))
                                                nextSessions.Add(repechage);
                                        }

                                        // Competitors whose qualification text ends with "in
                                        // <completed session name>" but were not added this time
                                        // are earlier qualifiers from this source, so they are
                                        // marked Removed. ToList snapshots the list before any
                                        // flag changes.
                                        foreach (var r in repechage.ActiveRaceCompetitors.ToList().Where(c => c.Qualification.EndsWith("in " + completeSession.Name) && !added.Contains(c)))
                                        {
                                            _logger.Info($"GridProcessor: Removing competitor {r.NumberAndName} from session {repechage.Id} [{repechage.Name}]");
                                            r.Removed = true;
                                        }
                                    }

                                    // Versions change only if at least one next session has active
                                    // competitors. Then every session gets a timestamp, but
                                    // GridVersion rises only when the grid hash differs from
                                    // LastGridHash, so an unchanged grid keeps its version.
                                    if (nextSessions.Any(s => s.ActiveRaceCompetitors.Any()))
                                    {
                                        foreach (var nextSession in nextSessions)
                                        {
                                            nextSession.GridLastGenerated = DateTime.Now;
                                            var gridHash = nextSession.CalculateGridHash();
                                            if (gridHash != nextSession.LastGridHash)
                                            {
                                                nextSession.GridVersion = nextSession.GridVersion + 1;
                                                nextSession.LastGridHash = gridHash;
                                            }
                                        }
                                    }

                                }
                            }
                            // Commit is reached only if nothing above threw.
                            t.Commit();
                        }

                        // Distinct means a session added more than once by the builders is
                        // announced only once. Each RaceGridChanged sent here comes back through
                        // this class's own subscription, so sessions that sync with a new grid are
                        // updated later as another queue item.
                        nextSessions.Distinct().ForEach(s =>
                        {
                            _messenger.Send(new RaceGridChanged { EventId = s.Event.Id, SessionId = s.Id });
                            // Let timing-plus know the grid is ready
                            _messenger.Send(new SessionGridChanged
                            {
                                EventId = s.Event.Id,
                                SessionId = s.Id,
                                DependantSessions = s.QualifyingSessions.Select(x => x.Id).ToArray(),
                                SessionCompetitors = s.GridCompetitors.ToCompetitorInfos(s.Event.NumberDisplayMode, true, s.Event.CompetitorType).ToArray()
                            });
                        });

                        if (nextSessions.Any())
                        {
                            // Logs each session as
                            // id-name-[eventCompetitorId:name:qualification,...], ordered by grid
                            // position.
                            _logger.InfoFormat("Generated grids for [{0}]", string.Join(",", nextSessions.Select(
                                s =>
                                {
                                    return string.Format("{0}-{1}-[{2}]", s.Id, s.Name, string.Join(",", s.ActiveRaceCompetitors.OrderBy(x => x.GridPosition).Select(c => string.Format("{0}:{1}:{2}", c.EventCompetitorId, c.CompetitorName, c.Qualification))));
                                })));
                        }

                        // Print the grid if NumGridsToPrint is set
                        if (nextSessions.Any(s => s.NumGridsToPrint > 0))
                        {
                            // Only the first default printer is used. Without one, nothing is
                            // printed and nothing is logged.
                            var printer = session.QueryOver<Printer>().Where(p => p.IsDefault).Take(1).SingleOrDefault();
                            if (printer != null)
                            {
                                // Print failures are logged here, so they do not affect the
                                // committed grids or the messages already sent.
                                try
                                {
                                    var printProcessor = ctx.Resolve<IPrintProcessor>();
                                    // All next sessions come from the same event, so the first
                                    // one's event supplies the promoter settings for the report.
                                    var evt = nextSessions.First().Event;
                                    ReportBase report;
                                    if (evt.Promoter.DefaultGridReportFormat != GridReportFormat.GridList)
                                    {
                                        report = new FullPageGridReport(printProcessor, evt, nextSessions.ToSessionGridV2(), false);
                                    }
                                    else
                                    {
                                        report = new SessionGridListReport(printProcessor, evt, nextSessions.ToSessionGridV2());
                                    }
                                    report.PrepareDocument();
                                    // One report covers every next session, and the copy count is
                                    // the highest NumGridsToPrint among them. Settings of 1 and 3
                                    // give three copies.
                                    report.Print(
                                        new[] { new PrinterInfo { Printer = printer, NumberOfCopies = nextSessions.Max(x => x.NumGridsToPrint) } });
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error("Unbale to print grid", ex);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error($"Error handling SessionStateChanged: Session {sessionId}, status {status}", ex);
            }
        }

        /// <summary>
        /// Nothing here catches exceptions, so a failure surfaces in ProcessQueue's catch. Results
        /// are gathered during the transaction and sent only after commit.
        /// </summary>
        private void HandleSessionGridChanged(RaceGridChanged m)
        {
            var pushSyncedCompetitors = new List<(int eventId, int sessionId, int competitorId, int eventCompId, int raceCompId, int transponderNumber)>();
            var sessionsToNotify = new List<Session>();

            // A session may be attached as a basic grid to many sessions.
            // E.g. A heat may be used for 2 finals (to the front and rear of the field) - a change to the heat results should cause both finals to refresh

            // The NHibernate session stays open to the end, as the grid notices read the synced
            // sessions.
            using var ctx = _serviceLocator.CreateResolutionContext();
            using var session = ctx.Resolve<ISession>();
            using (var t = session.BeginTransactionEx("HandleSessionGridChanged"))
            {
                // Targets are sessions whose grid follows the changed session and which have not
                // started yet.
                var sessionsNeedingUpdate = session.Query<Session>()
                    .Where(s => s.SyncGridsWithSession.Id == m.SessionId && s.Status == RaceStatus.NotStarted)
                    .ToList();

                if (sessionsNeedingUpdate.Count > 0)
                {
                    _logger.Info($"Syncing grids from source session {m.SessionId} to sessions [{string.Join(",", sessionsNeedingUpdate.Select(s => s.Id))}]");

                    // Single sort outside the loop since source session doesn't change
                    var sourceSession = session.Get<Session>(m.SessionId);
                    if (sourceSession == null)
                    {
                        _logger.Warn($"Failed to sync grids from source session {m.SessionId} - session not found");
                    }
                    else
                    {
                        // Grids are compared as (EventCompetitorId, GridPosition) pairs in grid
                        // order. Any difference in who is on the grid or where they start triggers
                        // a sync.
                        var sourceComps = sourceSession.ActiveRaceCompetitors
                            .OrderBy(x => x.GridPosition)
                            .Select(c => (c.EventCompetitorId, c.GridPosition))
                            .ToList();

                        foreach (var s in sessionsNeedingUpdate)
                        {
                            var comps = s.ActiveRaceCompetitors
                                .OrderBy(x => x.GridPosition)
                                .Select(c => (c.EventCompetitorId, c.GridPosition))
                                .ToList();

                            // When the grids match, the session is skipped entirely, so no
                            // competitor-added or grid message is sent for it.
                            if (sourceComps.SequenceEqual(comps))
                            {
                                _logger.Info($"Skipping grid sync for target session {s.Id} - grids match");
                                continue;
                            }

                            // Each competitor that SyncCompetitors returns is recorded as a plain
                            // tuple, so the messages after commit need nothing from the
                            // transaction.
                            foreach (var sc in s.SyncCompetitors(sourceSession))
                            {
                                pushSyncedCompetitors.Add((s.Event.Id, s.Id, sc.EventCompetitor.Competitor.Id, sc.EventCompetitorId, sc.Id, sc.TransponderNumber));
                            }

                            sessionsToNotify.Add(s);
                        }
                    }
                }
                t.Commit();
            }

            foreach (var c in pushSyncedCompetitors)
            {
                _messenger.Send(new CompetitorAdded
                {
                    EventId = c.eventId,
                    SessionId = c.sessionId,
                    CompetitorId = c.competitorId,
                    EventCompetitorId = c.eventCompId,
                    RaceCompetitorId = c.raceCompId,
                    TransponderNumber = c.transponderNumber
                } );
            }

            // Each synced session gets its grid notices.
            foreach (var s in sessionsToNotify)
            {
                // Provisional follows IsOwnerDriver. Because this processor also listens for
                // RaceGridChanged, a synced session that other sessions follow passes the change
                // on to them as a later queue item.
                _messenger.Send(new RaceGridChanged { EventId = s.Event.Id, SessionId = s.Id, Provisional = s.IsOwnerDriver() });
                // Let timing-plus know the grid is ready
                _messenger.Send(new SessionGridChanged
                {
                    EventId = s.Event.Id,
                    SessionId = s.Id,
                    DependantSessions = s.QualifyingSessions.Select(x => x.Id).ToArray(),
                    SessionCompetitors = s.GridCompetitors.ToCompetitorInfos(s.Event.NumberDisplayMode, true, s.Event.CompetitorType).ToArray()
                });
            }
        }

        /// <summary>
        /// Releases the subscriptions through SafeDispose and clears the list, so a second call
        /// does nothing more.
        /// </summary>
        public void Dispose()
        {
            _disposables.ForEach(d => d.SafeDispose());
            _disposables.Clear();
        }
    }
}
