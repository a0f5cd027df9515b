/*
 * Replaces the comment on one session, looked up by id, inside a transaction and returns an empty
 * success response.
 */
using System;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using NHibernate;

namespace ObriNoService.Command
{
    public class UpdateSessionComment : CommandBase<UpdateSessionCommentArgs, UpdateSessionCommentArgs.Response, UpdateSessionCommentImpl>
    {
        public override string Name { get { return UpdateSessionCommentArgs.Command; } }
    }

    public class UpdateSessionCommentImpl : CommandImplBase<UpdateSessionCommentArgs, UpdateSessionCommentArgs.Response>
    {
        private readonly ISession _nhSession;

        public UpdateSessionCommentImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

         public override UpdateSessionCommentArgs.Response Execute(UpdateSessionCommentArgs args)
         {
             var sessionId = args.SessionId;
             using (var tx = _nhSession.BeginTransactionEx("Execute"))
             {
                 var session = _nhSession.Get<Session>(sessionId);
                 // An unknown id throws ArgumentException before Commit is reached, so nothing is
                 // committed.
                 if (session == null)
                 {
                     throw new ArgumentException(string.Format("Session {0} not found", sessionId));
                 }

                 session.Comment = args.Comment;
                 tx.Commit();
             }

             return Success(new UpdateSessionCommentArgs.Response());
         }

        /// <summary>
        /// The session handed to the constructor is disposed here, together with the implementation
        /// that owns it.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
