/*
 * Assigns a transponder to a competitor in a timing session, preferring the live timing engine and
 * otherwise updating the stored session directly. Execute first loads the session in a short
 * transaction, then asks the timing engine to add the mapping; if the engine reports changes,
 * clients are notified and the method returns. Otherwise a second transaction finds or adds the
 * race competitor, removes any transponder-only placeholder and applies either a kart-number map
 * entry or a temporary or event-wide transponder. It then remaps passings and recalculates the
 * result if the race has begun, commits and sends grid, result, competitor, passing and kart
 * notifications.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Serialization;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;
using NHibernate;
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command implementation that owns the injected NHibernate session and disposes it in Dispose.
    /// </summary>
    public class AssignTransponderImpl : CommandImplBase<AssignTransponderArgs, AssignTransponderArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ITimingSettings _settings;
        private readonly ILogger _logger;
        private readonly ISession _nhSession;
        private readonly ITimingEngine _timingEngine;

        public AssignTransponderImpl(ISession nhSession, ITimingEngine timingEngine, IMessenger messenger, ITimingSettings timingSettings, ILogger logger)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
            _messenger = messenger;
            _settings = timingSettings;
            _logger = logger;
        }

        /// <summary>
        /// Callers always get an empty success response; failures surface only as exceptions for a
        /// missing session or event competitor.
        /// </summary>
        public override AssignTransponderArgs.Response Execute(AssignTransponderArgs args)
        {
            Session session;
            // Loads the session up front because both the engine path and the database path need
            // its Id and Event.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                session = _nhSession.Get<Session>(args.SessionId);
                if (session == null)
                    throw new Exception("Session " + args.SessionId + " not found");
                tx.Commit();
            }

            // Any exception from the engine path is caught and ignored, and execution falls
            // through to the database path below, as it does when the engine returns null.
            try
            {
                // A non-null result means the engine applied the mapping, so the database path is
                // skipped entirely.
                var changes = _timingEngine.AddCompetitorMapping(args.SessionId, args.EventCompetitorId,
                    args.Transponder, args.UseForRestOfevent);

                // if any changes have been made, notify the clients
                if (changes != null)
                {
                    // With no race loaded in the engine, a provisional grid change is sent, the
                    // same as for a race that has not finished.
                    if (_timingEngine.Race != null)
                    {
                        // If the session is confirmed, we need to update the competitor details
                        if (_timingEngine.Race.Status == RaceStatus.Finished ||
                            _timingEngine.Race.Status == RaceStatus.ResultConfirmed)
                        {
                            _messenger.Send(new ConfirmedResultChanged { SessionId = session.Id });
                        }
                        else
                        {
                            _messenger.Send(new RaceGridChanged { EventId = session.Event.Id, SessionId = args.SessionId, Provisional = true });
                        }
                    }
                    else
                    {
                        _messenger.Send(new RaceGridChanged { EventId = session.Event.Id, SessionId = args.SessionId, Provisional = true });
                    }
                    return Success(new AssignTransponderArgs.Response());
                }
            }
            catch (Exception)
            {
            }

            // Database path, reached when the engine made no changes or threw.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // find the race competitor, add them if necessary
                EventCompetitor eventCompetitor = null;
                // Removed competitors are ignored, so a competitor who was removed earlier is
                // added again as a new entry.
                var raceCompetitor = session.ActiveRaceCompetitors.FirstOrDefault(rc => rc.EventCompetitorId == args.EventCompetitorId && !rc.Removed);
                if (raceCompetitor == null)
                {
                    eventCompetitor = _nhSession.Get<EventCompetitor>(args.EventCompetitorId);
                    if (eventCompetitor == null)
                        throw new Exception($"EventCompetitor {args.EventCompetitorId} not found");

                    // The new competitor's position is the current count of active competitors,
                    // which puts them after everyone already listed; the value is cast to short.
                    raceCompetitor = session.AddCompetitor(eventCompetitor, (short) session.ActiveRaceCompetitors.Count, string.Empty, Enumerable.Empty<string>(), Enumerable.Empty<string>());
                }
                else
                {
                    eventCompetitor = raceCompetitor.EventCompetitor;
                }

                // if this transponder is assigned to a competior in a TX Competitor slot, remove that competitor
                var existingAssignment = session.ActiveRaceCompetitors.FirstOrDefault(rc => rc.EventCompetitor == null && rc.TransponderNumber == args.Transponder);
                // A placeholder is an active competitor with no event competitor but the same
                // transponder; the real competitor inherits its grid position and qualification
                // before it is removed.
                if (existingAssignment != null)
                {
                    raceCompetitor.GridPosition = existingAssignment.GridPosition;
                    raceCompetitor.Qualification = existingAssignment.Qualification;
                    _logger.Info($"Removing TX competitor {existingAssignment.NumberAndName} from session {session.Id} [{session.Name}]");
                    session.RemoveCompetitor(existingAssignment);
                }

                // The kart-number map is used only when both the global timing setting and the
                // event enable it.
                bool useKartNumberMap = _settings.UseTransponderMap && session.Event.UseTransponderMap;
                bool kartSetViaMap = false;
                // A transponder of zero or less skips the map lookup and goes straight to the
                // temporary-transponder rule.
                if (useKartNumberMap && args.Transponder > 0)
                {
                    var mapEntry = _nhSession.QueryOver<TransponderMap>().Where(m => m.TransponderId == args.Transponder).List().FirstOrDefault();
                    if (mapEntry != null)
                    {
                        raceCompetitor.SetKartNumber(mapEntry.KartNumber, args.UseForRestOfevent);
                        kartSetViaMap = true;
                    }
                    else
                    {
                        // TempTransponder is set only for a one-session change to a different,
                        // non-zero transponder; for example, 1234 against a stored 5678 with
                        // UseForRestOfevent false gives 1234, while 5678 or UseForRestOfevent true
                        // gives null.
                        raceCompetitor.TempTransponder = !args.UseForRestOfevent && args.Transponder != 0 && args.Transponder != eventCompetitor.TransponderNumber ? (int?)args.Transponder : null;
                    }
                }
                else
                {
                    raceCompetitor.TempTransponder = !args.UseForRestOfevent && args.Transponder != 0 && args.Transponder != eventCompetitor.TransponderNumber ? (int?)args.Transponder : null;
                }

                // Save the transponder number for the event
                if (!kartSetViaMap && args.UseForRestOfevent)
                {
                    // An event-wide change is stored on the event competitor unless the kart map
                    // already set the kart number.
                    eventCompetitor.HireTransponder = args.Transponder;
                }

                // Matches the number against either the transponder Id or its LongNumber, and
                // falls back to a new Transponder using the number for both fields when none is
                // stored.
                var transponder = _nhSession.Query<Transponder>().FirstOrDefault(t => t.Id == args.Transponder || t.LongNumber == args.Transponder) ?? new Transponder(args.Transponder, args.Transponder);

                // Only the remapped passings are used below; laps and settings are not read.
                var (passings, laps, settings) = session.UpdateMapping(raceCompetitor, transponder);
                // Results are recalculated only once the race has a status other than NotStarted,
                // since before that there are no passings to score.
                if (session.Status != RaceStatus.NotStarted)
                {
                    session.RecalculateResult(false);
                }
                // Committed before any messages are sent, so clients are only notified of changes
                // that were committed.
                tx.Commit();

                // build and send the messages
                if (session.Status == RaceStatus.NotStarted)
                {
                    // Before the start, clients refresh the grid and the session's competitor list
                    // together with the qualifying sessions that feed it.
                    _messenger.Send(new RaceGridChanged { EventId = session.Event.Id, SessionId = session.Id });
                    _messenger.Send(new SessionGridChanged
                    {
                        EventId = session.Event.Id,
                        SessionId = session.Id,
                        DependantSessions = session.QualifyingSessions.Select(x => x.Id).ToArray(),
                        SessionCompetitors = session.GridCompetitors.ToCompetitorInfos(session.Event.NumberDisplayMode, true, session.Event.CompetitorType).ToArray()
                    });
                }
                else
                {
                    // After the start, the competitor change is reported as a result change.
                    _messenger.Send(new ConfirmedResultChanged { SessionId = session.Id });
                }

                if (args.UseForRestOfevent)
                {
                    // Sent only for event-wide changes, carrying the competitor's Id and number so
                    // clients can match the entry they already hold.
                    _messenger.Send(new CompetitorUpdated
                    {
                        EventId = session.Event.Id,
                        OriginalEventCompetitorId = eventCompetitor.Id,
                        OriginalNumber = eventCompetitor.Number,
                        Qualification = raceCompetitor?.Qualification,
                        QualificationBreakdown = raceCompetitor?.QualificationBreakdown.ToArray(),
                        Competitor = eventCompetitor.ToEventCompetitorInfo(session.Event.NumberDisplayMode)
                    });
                }

            // Passing updates are sent only when the remapping changed at least one passing.
            if (passings.Any())
            {
                _messenger.Send(new PassingsUpdated { SessionId = session.Id, Passings = passings.Select(p => p.ToPassingInfo()).ToArray() });
            }
            // A kart notification is sent only when the map set the kart number, and it flags that
            // the transponder map was used.
            if (useKartNumberMap && kartSetViaMap && raceCompetitor != null)
            {
                _messenger.Send(new KartAssignmentChangedMessage { SessionId = args.SessionId, UseTxMap = true, RaceCompetitorIds = new[] { raceCompetitor.Id } });
            }
        }
            return Success(new AssignTransponderArgs.Response());
        }

        /// <summary>
        /// Disposes the NHibernate session injected in the constructor.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
        }
    }
}
