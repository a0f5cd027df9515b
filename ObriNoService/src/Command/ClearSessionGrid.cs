/*
 * Removes every active competitor from a session's grid, but only while the session has not
 * started, inside a database transaction, then broadcasts two grid-change messages.
 * ClearSessionGrid supplies the command name and binds the argument and response types to
 * ClearSessionGridImpl, which does the work with an injected NHibernate session and messenger.
 * Both messages go out only after the commit, so a failed commit sends nothing.
 */
namespace ObriNoService.Command
{
    using System;
    using System.Linq;
    using ObriNo.Core;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Notification;
    using ObriNoService.Extensions;
    using NHibernate;
    using RaceManagement.Core.Extensions;
    using RaceManagement.Core.Messages;
    using RaceManagement.Core.Model;

    public class ClearSessionGrid : CommandBase<ClearSessionGridArgs, ClearSessionGridArgs.Response, ClearSessionGridImpl>
    {
        public override string Name => ClearSessionGridArgs.Command;
    }

    public class ClearSessionGridImpl : CommandImplBase<ClearSessionGridArgs, ClearSessionGridArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;


        public ClearSessionGridImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }


        public override ClearSessionGridArgs.Response Execute(ClearSessionGridArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var session = _nhSession.Get<Session>(args.SessionId);

                if (session == null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                // Once a session has left NotStarted its grid is history, so clearing is refused.
                if (session.Status != RaceStatus.NotStarted)
                {
                    throw new InvalidOperationException($"Grid cannot be cleared if session has started");
                }

                // clear all the competitors
                foreach(var c in session.ActiveRaceCompetitors.ToList())
                {
                    session.RemoveCompetitor(c);
                }

                tx.Commit();

                // RaceGridChanged carries only identifiers and the owner-driver flag, not the grid
                // itself.
                _messenger.Send(
                    new RaceGridChanged
                    {
                        EventId = session.Event.Id,
                        SessionId = session.Id,
                        Provisional = session.IsOwnerDriver()
                    });

                // SessionGridChanged carries GridCompetitors as read after the removals, plus the
                // ids from QualifyingSessions, so dependent sessions can be told about the cleared
                // grid.
                _messenger.Send(
                    new SessionGridChanged
                    {
                        EventId = session.Event.Id,
                        SessionId = session.Id,
                        DependantSessions = session.QualifyingSessions.Select(x => x.Id).ToArray(),
                        SessionCompetitors = session.GridCompetitors.ToCompetitorInfos(
                            session.Event.NumberDisplayMode,
                            hasKarts: true,
                            eventCompetitorType: session.Event.CompetitorType)
                            .ToArray()
                    });

                return Success(new ClearSessionGridArgs.Response
                {
                    
                });
            }
        }


        /// <summary>
        /// The injected NHibernate session is disposed with the command, so an instance cannot be
        /// used again after Dispose.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
