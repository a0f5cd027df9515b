/*
 * Lists the penalties recorded against one race competitor and maps each to a
 * CompetitorPenaltyInfo, passing the requested session id into that mapping. Unlike the sibling
 * commands, it queries without opening a transaction.
 */
using System.Linq;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Command
{
    public class GetCompetitorPenalties : CommandBase<GetCompetitorPenaltiesArgs, GetCompetitorPenaltiesArgs.Response, GetCompetitorPenaltiesImpl>
    {
        public override string Name => GetCompetitorPenaltiesArgs.Command;
    }

    public class GetCompetitorPenaltiesImpl : CommandImplBase<GetCompetitorPenaltiesArgs, GetCompetitorPenaltiesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetCompetitorPenaltiesImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetCompetitorPenaltiesArgs.Response Execute(GetCompetitorPenaltiesArgs args)
        {
            // Matches on the competitor's id only, so penalties are not filtered by session here;
            // a competitor with none gives an empty Penalties array.
            var penalties = _nhSession.QueryOver<PenaltyBase>()
                .Where(p => p.Competitor.Id == args.RaceCompetitorId)
                .List();

            return Success(new GetCompetitorPenaltiesArgs.Response()
            {
                Penalties = penalties.Select(p => p.ToCompetitorPenaltyInfo(args.SessionId)).ToArray()
            });
        }

        /// <summary>
        /// Disposes the session injected through the constructor, so an instance can't be reused
        /// after disposal.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
