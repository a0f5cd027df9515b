/*
 * Sets the sporting and technical states of one session, then broadcasts a SessionUpdated message
 * naming the session and its event. The session is changed and committed inside a transaction.
 * Both ids are copied out before the transaction scope ends. The message is sent only after that,
 * so it follows a successful commit.
 */
using System;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using NHibernate;

namespace ObriNoService.Command
{
    public class UpdateSessionInvestigatoryState : CommandBase<UpdateSessionInvestigatoryStateArgs, UpdateSessionInvestigatoryStateArgs.Response, UpdateSessionInvestigatoryStateImpl>
    {
        public override string Name { get { return UpdateSessionInvestigatoryStateArgs.Command; } }
    }

    public class UpdateSessionInvestigatoryStateImpl : CommandImplBase<UpdateSessionInvestigatoryStateArgs, UpdateSessionInvestigatoryStateArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        public UpdateSessionInvestigatoryStateImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateSessionInvestigatoryStateArgs.Response Execute(UpdateSessionInvestigatoryStateArgs args)
        {
            int eventId;
            int sessionId;
            using (var tx = _nhSession.BeginTransactionEx("Execute"))
            {
                var session = _nhSession.Get<Session>(args.SessionId);
                if (session == null)
                {
                    // A missing session throws a plain Exception, so no state is committed and no
                    // message is sent.
                    throw new Exception(string.Format("Session {0} not found", args.SessionId));
                }
                session.SportingState = args.SportingState;
                session.TechnicalState = args.TechnicalState;

                tx.Commit();
                // The event id comes from the session's Event after the commit and is kept in a
                // local so the message can be built outside the using block.
                eventId = session.Event.Id;
                sessionId = session.Id;
            }

            _messenger.Send(new SessionUpdated {EventId = eventId, SessionId = sessionId});

            return Success(new UpdateSessionInvestigatoryStateArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
