/*
 * Answers the kart-list request from a read-only NHibernate session. It loads karts with their
 * class and transponder log joined in, leaves out archived or unavailable karts unless the args
 * ask for them, and maps each kart to a KartInfo. The command owns the session and closes it in
 * Dispose.
 */
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Maintenance;
using NHibernate.Transform;

namespace ObriNoService.Command
{
    public class GetKartsImpl : CommandImplBase<GetKartsArgs, GetKartsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetKartsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetKartsArgs.Response Execute(GetKartsArgs args)
        {
            // Eager fetches load Class and TransponderLog in the same query, so mapping a kart
            // needs no separate lazy load for them.
            var query = _nhSession.QueryOver<Kart>()
                .Fetch(k => k.Class)
                .Eager
                .Fetch(k => k.TransponderLog)
                .Eager;

            var filtered = args.ShowArchived
                             ? query
                             : query.Where(k => k.Archived == false);
            // The two filters combine with AND, so with both flags false only karts that are
            // unarchived and available come back.
            filtered = args.ShowUnavailable ? filtered : filtered.Where(k => k.IsAvailable);

            var karts = filtered
                .TransformUsing(new DistinctRootEntityResultTransformer())
                .List()
                .Select(k => k.ToKartInfo())
                .ToArray();

            return Success(new GetKartsArgs.Response
            {
                Karts = karts
            });
        }

        /// <summary>
        /// Disposes the session before the base, so the session cannot be used after the command is
        /// disposed.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
