/*
 * Returns the comment of one session looked up by id through a read-only NHibernate session.
 * GetSessionComment names the command, and GetSessionCommentImpl fetches the session, fails with
 * an ArgumentException if it does not exist, and disposes the session afterwards.
 */
using RaceManagement.Core.Data.NHibernate;

namespace ObriNoService.Command
{
    using System;

    using Contracts.Command;

    public class GetSessionComment : CommandBase<GetSessionCommentArgs, GetSessionCommentArgs.Response, GetSessionCommentImpl>
    {
        public override string Name => GetSessionCommentArgs.Command;
    }

    public class GetSessionCommentImpl : CommandImplBase<GetSessionCommentArgs, GetSessionCommentArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        public GetSessionCommentImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetSessionCommentArgs.Response Execute(GetSessionCommentArgs args)
        {
            var sessionId = args.SessionId;
            // NHibernate's Get returns null for an unknown id instead of throwing, which is why
            // the check below is needed.
            var session = _nhSession.Get<RaceManagement.Core.Model.Session>(sessionId);

            if (session == null)
            {
                throw new ArgumentException($"Session {sessionId} not found");
            }

            return Success(new GetSessionCommentArgs.Response
            {
                Comment = session.Comment
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
