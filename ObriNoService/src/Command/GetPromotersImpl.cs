/*
 * Returns every promoter, with no filter, each mapped by ToPromoterListInfo. Data comes through a
 * read-only NHibernate session that the command disposes along with itself.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class GetPromotersImpl : CommandImplBase<GetPromotersArgs, GetPromotersArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetPromotersImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPromotersArgs.Response Execute(GetPromotersArgs args)
        {
            // List loads all Promoter rows first; the mapping to list DTOs then runs in memory, in
            // the order the query returned them.
            var promoters = _nhSession.QueryOver<Promoter>()
                .List()
                .Select(p => p.ToPromoterListInfo())
                .ToArray();

            return Success(new GetPromotersArgs.Response
            {
                Promoters = promoters
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
