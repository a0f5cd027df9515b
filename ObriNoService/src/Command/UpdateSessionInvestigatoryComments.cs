/*
 * Appends sporting and technical investigatory comments to a session, then broadcasts
 * SessionUpdated. The session is fetched by id, and a missing id throws before anything changes.
 * Each comment is handled on its own: it is added only when it is non-blank and no existing
 * comment of that kind has exactly the same text. So one call may add both, one or neither, and
 * SessionUpdated is sent in every case.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNo.Core;
using ObriNo.Core.Data;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;
using System.Linq;
using ObriNoService.Contracts.Notification;

namespace ObriNoService.Command
{
    public class UpdateSessionInvestigatoryComments : CommandBase<
            UpdateSessionInvestigatoryCommentsArgs,
            UpdateSessionInvestigatoryCommentsArgs.Response,
            UpdateSessionInvestigatoryCommentsImpl>
    {
        public override string Name => UpdateSessionInvestigatoryCommentsArgs.Command;
    }

    public class UpdateSessionInvestigatoryCommentsImpl :
        CommandImplBase<UpdateSessionInvestigatoryCommentsArgs, UpdateSessionInvestigatoryCommentsArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        public UpdateSessionInvestigatoryCommentsImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateSessionInvestigatoryCommentsArgs.Response Execute(UpdateSessionInvestigatoryCommentsArgs args)
        {
            int eventId, sessionId;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var ses = _nhSession.Get<Session>(args.SessionId);
                if (ses is null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                // Matching uses ordinal string inequality. For example, an existing "Car 12
                // reported" blocks the same text again, but "car 12 reported" is added as new.
                if (!string.IsNullOrWhiteSpace(args.SportingComment) && ses.SportingComment.All(x => x.Comment != args.SportingComment))
                {
                    // Each added comment is stamped with the current UTC time, taken separately
                    // for each of the two kinds.
                    ses.SportingComment.Add(new InvestigatoryComment
                    {
                        Comment = args.SportingComment,
                        CommentTime = DateTime.UtcNow
                    });
                }
                
                if (!string.IsNullOrWhiteSpace(args.TechnicalComment) && ses.TechnicalComment.All(x => x.Comment != args.TechnicalComment))
                {
                    ses.TechnicalComment.Add(new InvestigatoryComment
                    {
                        Comment = args.TechnicalComment,
                        CommentTime = DateTime.UtcNow
                    });
                }

                // No explicit Save is made. The added comments go through the tracked session
                // entity at commit.
                tx.Commit();
                
                // The ids are copied out so the notification can be built after the transaction
                // block ends.
                eventId = ses.Event.Id;
                sessionId = ses.Id;
            }
            
            _messenger.Send(new SessionUpdated
            {
                EventId = eventId,
                SessionId = sessionId,
            });

            return Success(new UpdateSessionInvestigatoryCommentsArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
