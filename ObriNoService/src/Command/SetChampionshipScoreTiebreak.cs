/*
 * Sets the tiebreak value on one competitor's score row in a championship table, inside a database
 * transaction. The implementation loads the championship's tables, edits the matching score in the
 * first one, and relies on the commit to persist the change.
 */
namespace ObriNoService.Command
{
    using System;
    using System.Linq;
    using ObriNo.Core;
    using ObriNoService.Contracts.Command;
    using RaceManagement.Core.Extensions;
    using RaceManagement.Core.Model.Championships;

    public class SetChampionshipScoreTiebreak : CommandBase<SetChampionshipScoreTiebreakArgs, SetChampionshipScoreTiebreakArgs.Response, SetChampionshipScoreTiebreakImpl>
    {
        public override string Name => SetChampionshipScoreTiebreakArgs.Command;
    }

    public class SetChampionshipScoreTiebreakImpl : CommandImplBase<SetChampionshipScoreTiebreakArgs, SetChampionshipScoreTiebreakArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly NHibernate.ISession _nhSession;


        public SetChampionshipScoreTiebreakImpl(NHibernate.ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }


        public override SetChampionshipScoreTiebreakArgs.Response Execute(SetChampionshipScoreTiebreakArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var tables = _nhSession.QueryOver<ChampionshipTable>()
                    .Where(t => t.Championship.Id == args.ChampionshipId)
                    .List();

                // When a championship has several tables, only the first one returned is
                // considered.
                var table = tables.FirstOrDefault();

                if (table == null)
                {
                    throw new Exception($"No table found for championship {args.ChampionshipId}");
                }

                var scores = table.Scores.FirstOrDefault(s => s.Competitor.Id == args.CompetitorId);

                // A competitor with no score row in that table is skipped silently, and the
                // command still reports success.
                if (scores != null)
                {
                    scores.Tiebreak = args.Tiebreak;
                }

                // The edited score is tracked by the NHibernate session, so committing writes it
                // without an explicit save.
                tx.Commit();
            }

            return Success(new SetChampionshipScoreTiebreakArgs.Response());
        }


        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
