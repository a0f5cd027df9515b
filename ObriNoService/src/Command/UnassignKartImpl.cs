/*
 * Removes the kart assignment of one race competitor in a session and broadcasts the resulting
 * grid. If the session is the race the timing engine currently holds, the engine performs the
 * change. Otherwise the stored session is loaded and the competitor's kart number or karts are
 * cleared in a transaction; after the commit both a grid change and a kart assignment change are
 * sent. The injected NHibernate session is owned by this object and disposed with it.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command
{
    public class UnassignKartImpl : CommandImplBase<UnassignKartArgs, UnassignKartArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        private readonly NHibernate.ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ITimingSettings _settings;
        private readonly ILogger _logger;

        public UnassignKartImpl(ITimingEngine timingEngine, NHibernate.ISession nhSession, IMessenger messenger, ITimingSettings timingSettings, ILogger logger)
        {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
            _messenger = messenger;
            _settings = timingSettings;
            _logger = logger;
        }

        public override UnassignKartArgs.Response Execute(UnassignKartArgs args)
        {
            // The engine's race object is captured once, and its status and grid are read after
            // the engine call, so the messages describe the state after unassignment.
            var session = _timingEngine.Race;
            if (session != null && session.Id == args.SessionId)
            {
                _logger.Info($"Attempting to unassign kart for currently running session {args.SessionId}, competitor: {args.RaceCompetitorId}");

                _timingEngine.UnassignKart(args.SessionId, args.RaceCompetitorId, args.UnassignLaps);
                // Result listeners are told only when the race has started or ended; a not-started
                // session gets only the grid message.
                if (session.Status == RaceStatus.InProgress || session.Status == RaceStatus.Finished || session.Status == RaceStatus.ResultConfirmed)
                {
                    _messenger.Send(new ConfirmedResultChanged
                    {
                        SessionId = args.SessionId
                    });
                }

                // Grid competitors are sent using the event's number display mode and competitor
                // type, together with the ids of the session's qualifying sessions.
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
                _logger.Info($"Attempting to unassign kart for session {args.SessionId}, competitor: {args.RaceCompetitorId}");
                using var transaction = _nhSession.BeginTransactionEx();

                var session1 = _nhSession.Get<Session>(args.SessionId);
                if (session1 == null)
                    throw new Exception($"Session {args.SessionId} not found");

                // Only active race competitors are searched, so an inactive or unknown id throws
                // and nothing is committed.
                var raceCompetitor = session1.ActiveRaceCompetitors
                    .FirstOrDefault(x => x.Id == args.RaceCompetitorId);
                if (raceCompetitor == null)
                    throw new Exception($"RaceCompetitor {args.RaceCompetitorId} not found in session {args.SessionId}");

                // The transponder-map route needs both the global setting and the event's flag;
                // with either one off, karts are unassigned individually.
                var useTxMap = _settings.UseTransponderMap && session1.Event.UseTransponderMap;
                if (useTxMap)
                {
                    _logger.Info($"Unassigning tx mapped kart {raceCompetitor.KartNumber} for competitor {raceCompetitor.Id} [{raceCompetitor.CompetitorName}] for session {args.SessionId} [{session1.FullName}]");
                    session1.ClearKartNumber(raceCompetitor, args.UnassignLaps);
                }
                else if (raceCompetitor.Karts.Any())
                {
                    // With no transponder map and no karts, nothing changes, but the commit and
                    // both messages still happen.
                    _logger.Info($"Unassigning kart {string.Join(",", raceCompetitor.Karts.Select(k=>k.Number))} for competitor {raceCompetitor.Id} [{raceCompetitor.CompetitorName}] for session {args.SessionId} [{session1.FullName}]");
                    session1.UnassignKart(raceCompetitor, args.UnassignLaps);
                }
                transaction.Commit();

                _messenger.Send(new SessionGridChanged
                {
                    EventId = session1.Event.Id,
                    SessionId = session1.Id,
                    DependantSessions = session1.QualifyingSessions.Select(x => x.Id).ToArray(),
                    SessionCompetitors = session1.GridCompetitors.ToCompetitorInfos(session1.Event.NumberDisplayMode, true, session1.Event.CompetitorType).ToArray()
                });

                // Only this stored path sends the kart assignment message, naming the single
                // competitor and whether the map route was used.
                _messenger.Send(new KartAssignmentChangedMessage
                {
                    SessionId = args.SessionId,
                    UseTxMap = useTxMap,
                    RaceCompetitorIds = new[] { raceCompetitor.Id }
                });
            }

            return Success(new UnassignKartArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
