/*
 * Returns the kart assignment history of one stored session as an array of info objects, reading
 * through a read-only NHibernate session that the command disposes.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using System;
using System.Linq;

namespace ObriNoService.Command
{
    public class GetKartAssignmentHistory : CommandBase<GetKartAssignmentHistoryArgs, GetKartAssignmentHistoryArgs.Response, GetKartAssignmentHistoryImpl>
    {
        public override string Name => GetKartAssignmentHistoryArgs.Command;
    }

    public class GetKartAssignmentHistoryImpl : CommandImplBase<GetKartAssignmentHistoryArgs, GetKartAssignmentHistoryArgs.Response>
    {
        private readonly RaceManagement.Core.Data.NHibernate.IReadOnlySession _nhSession;

        public GetKartAssignmentHistoryImpl(RaceManagement.Core.Data.NHibernate.IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetKartAssignmentHistoryArgs.Response Execute(GetKartAssignmentHistoryArgs args)
        {
            // Loads the session and its KartAssignmentHistory collection eagerly in a single
            // query, so the mapping below doesn't trigger a separate lazy load. SingleOrDefault
            // yields null when no session has the id.
            var session = _nhSession.QueryOver<RaceManagement.Core.Model.Session>()
                .Fetch(x => x.KartAssignmentHistory)
                .Eager
                .Where(s => s.Id == args.SessionId)
                .SingleOrDefault();

            if (session == null)
            {
                throw new Exception($"Session {args.SessionId} not found");
            }

            // Entries are mapped in the collection's order. A session with no history returns an
            // empty array, not an error.
            var history = session.KartAssignmentHistory.Select(x => x.ToKartAssignmentHistoryInfo()).ToArray();
            
            return Success(new GetKartAssignmentHistoryArgs.Response
            {
                History = history
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
