/*
 * Marks one race score in a championship table as must count or not.
 * SetChampionshipRaceMustCountImpl finds the table for the championship, the competitor's score
 * row in it, and the score for the given session type code, round and session type number. It then
 * saves the result of SetMustCount and commits, all in one transaction. Unlike setting a race
 * score, nothing is created here: a missing table or competitor row ends the command with an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;

namespace ObriNoService.Command
{
    public class SetChampionshipRaceMustCount :
        CommandBase<SetChampionshipRaceMustCountArgs, SetChampionshipRaceMustCountArgs.Response,
            SetChampionshipRaceMustCountImpl>
    {
        #region Overrides of CommandBase<SetChampionshipRaceMustCountArgs,SetChampionshipRaceMustCountArgs.Response,SetChampionshipRaceMustCountImpl>

        public override string Name => SetChampionshipRaceMustCountArgs.Command;

        #endregion
    }

    public class SetChampionshipRaceMustCountImpl :
        CommandImplBase<SetChampionshipRaceMustCountArgs, SetChampionshipRaceMustCountArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        public SetChampionshipRaceMustCountImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        #region Overrides of CommandImplBase<SetChampionshipRaceMustCountArgs,SetChampionshipRaceMustCountArgs.Response>

        public override SetChampionshipRaceMustCountArgs.Response Execute(SetChampionshipRaceMustCountArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // List loads all matching tables and FirstOrDefault takes the first, so if several
                // tables exist for one championship, only the first one returned is changed.
                var table = _nhSession.QueryOver<RaceManagement.Core.Model.Championships.ChampionshipTable>()
                    .Where(t => t.Championship.Id == args.ChampionshipId).List().FirstOrDefault();
                if (table == null)
                {
                    // Throwing here leaves the using block without Commit, so nothing is written.
                    throw new Exception($"No table found for championship {args.ChampionshipId}");
                }

                var scores =
                    table.Scores.FirstOrDefault(s => s.Competitor.Id == args.CompetitorId);

                if (scores == null)
                {
                    throw new Exception(
                        $"No scores found for championship {args.ChampionshipId}, competitor {args.CompetitorId}");
                }


                //update score

                var score = scores.GetScore(args.SessionTpeCode, args.RoundNumber, args.SessionTypeNumber);
                var champScore = scores.SetMustCount(score, args.MustCount);
                // SetMustCount returns the championship score to persist; SaveOrUpdate inserts it
                // when it is new and updates it otherwise.
                _nhSession.SaveOrUpdate(champScore);

                tx.Commit();
            }

            return Success(new SetChampionshipRaceMustCountArgs.Response());
        }

        #endregion

        #region Overrides of DisposableService

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

        #endregion
    }
}
