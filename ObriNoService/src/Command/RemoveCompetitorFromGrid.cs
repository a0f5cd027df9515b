/*
 * Takes one competitor off a session's grid, recalculates the result if the session already has a
 * confirmed result, and announces the change. In one transaction it loads the session, finds the
 * competitor among that session's race competitors, logs the removal, removes the competitor and
 * commits. The grid-change messages, and a ConfirmedResultChanged message when needed, follow the
 * commit.
 */
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class RemoveCompetitorFromGrid : CommandBase<RemoveCompetitorFromGridArgs, RemoveCompetitorFromGridArgs.Response, RemoveCompetitorFromGridImpl>
    {
        public override string Name => RemoveCompetitorFromGridArgs.Command;
    }

    public class RemoveCompetitorFromGridImpl : CommandImplBase<RemoveCompetitorFromGridArgs, RemoveCompetitorFromGridArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;

        public RemoveCompetitorFromGridImpl(ISession nhSession, IMessenger messenger, ILogger logger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _logger = logger;
        }

        public override RemoveCompetitorFromGridArgs.Response Execute(RemoveCompetitorFromGridArgs args)
        {
            // This is set inside the transaction and read after the commit to decide whether the
            // confirmed-result message is sent.
            var confirmedResultAffected = false;

            using (var tx = _nhSession.BeginTransactionEx())
            {
                var session = _nhSession.Get<Session>(args.SessionId);
                if (session == null)
                {
                    throw new System.Exception($"Session {args.SessionId} not found");
                }
                // The competitor is looked up only within this session, so an id that belongs to
                // another session is reported as not found.
                var raceCompetitor = session.RaceCompetitors.FirstOrDefault(x => x.Id == args.RaceCompetitorId);
                if (raceCompetitor == null)
                {
                    throw new System.Exception($"RaceCompetitor {args.RaceCompetitorId} not found");
                }
                _logger.Info($"RemoveCompetitorFromGrid: Removing competitor {raceCompetitor.NumberAndName} from session {session.Id} [{session.Name}]");
                session.RemoveCompetitor(raceCompetitor);
                // Either condition triggers a recalculation. For example, a session that has
                // confirmed results but a status other than ResultConfirmed is still recalculated.
                if (session.Status == RaceStatus.ResultConfirmed || session.ConfirmedResults.Any())
                {
                    session.RecalculateResult(false);
                    confirmedResultAffected = true;
                }
                tx.Commit();

                // These messages are sent after Commit but still inside the using block. The
                // Provisional flag is taken from session.IsOwnerDriver().
                _messenger.Send(new RaceGridChanged {EventId = session.Event.Id, SessionId = session.Id, Provisional = session.IsOwnerDriver()});
                _messenger.Send(new SessionGridChanged
                {
                    EventId = session.Event.Id,
                    SessionId = session.Id,
                    DependantSessions = session.QualifyingSessions.Select(x => x.Id).ToArray(),
                    SessionCompetitors = session.GridCompetitors.ToCompetitorInfos(session.Event.NumberDisplayMode, true, session.Event.CompetitorType).ToArray()
                });
                // ConfirmedResultChanged is sent only when the result was recalculated above.
                if (confirmedResultAffected)
                {
                    _messenger.Send(new ConfirmedResultChanged { SessionId = args.SessionId });
                }
            }

            return Success(new RemoveCompetitorFromGridArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
