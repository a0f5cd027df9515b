/*
 * Answers a championship-table request by loading the stored table for the championship through a
 * read-only NHibernate session, recalculating it and mapping it to a ChampionshipTableInfo. If no
 * table is stored, it goes on only when all competitors are requested, building a fresh table
 * around the loaded championship; otherwise it throws. Dispose releases the session before the
 * base class.
 */
using System;

namespace ObriNoService.Command
{
    using System.Linq;

    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Dto;
    using ObriNoService.Extensions;

    using RaceManagement.Core.Data.NHibernate;
    using RaceManagement.Core.Model.Championships;

    public class GetChampionshipTableImpl : CommandImplBase<GetChampionshipTableArgs, GetChampionshipTableArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetChampionshipTableImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetChampionshipTableArgs.Response Execute(GetChampionshipTableArgs args)
        {
            // Lists every matching table and keeps the first, so if there are several, the one
            // used depends on the row order the query returns.
            var table = _nhSession.QueryOver<ChampionshipTable>().Where(t => t.Championship.Id == args.ChampionshipId).List().FirstOrDefault();
            if (table is null)
            {
                if (!args.ShowAllCompetitors)
                {
                    throw new Exception($"No table found for championship {args.ChampionshipId}");
                }

                table = new ChampionshipTable
                            {
                                Championship = _nhSession.Get<Championship>(args.ChampionshipId)
                            };
            }

            // Recalculation also runs on tables loaded from the session, not just on new ones, so
            // the response reflects current results.
            table.Recalculate(args.ShowAllCompetitors);

            ChampionshipTableInfo response = table.ToChampionshipTableInfo(args.ShowAllCompetitors);
            return Success(new GetChampionshipTableArgs.Response { Table = response });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
