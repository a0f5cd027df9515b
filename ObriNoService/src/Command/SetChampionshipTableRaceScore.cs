/*
 * Sets one competitor's race score in a championship table, creating whatever is missing along the
 * way. Under a lock and inside one transaction, SetChampionshipTableRaceScoreImpl finds the
 * championship's table or builds a new one, and finds the competitor's score row or adds one. It
 * then writes the score for the session type code, round and session type number, saves the table
 * only if it is new, and commits. A championship or competitor id that matches no record raises an
 * exception before anything is committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command
{
    public class SetChampionshipTableRaceScore :
        CommandBase<SetChampionshipTableRaceScoreArgs, SetChampionshipTableRaceScoreArgs.Response,
            SetChampionshipTableRaceScoreImpl>
    {
        #region Overrides of CommandBase<SetChampionshipTableRaceScoreArgs,SetChampionshipTableRaceScoreArgs.Response,SetChampionshipTableRaceScoreImpl>

        public override string Name => SetChampionshipTableRaceScoreArgs.Command;

        #endregion
    }

    public class SetChampionshipTableRaceScoreImpl :
        CommandImplBase<SetChampionshipTableRaceScoreArgs, SetChampionshipTableRaceScoreArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        /// <summary>
        /// This is an instance lock, so it orders calls to Execute only on this same implementation
        /// object.
        /// </summary>
        private readonly object _lock = new();

        public SetChampionshipTableRaceScoreImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        #region Overrides of CommandImplBase<SetChampionshipTableRaceScoreArgs,SetChampionshipTableRaceScoreArgs.Response>

        public override SetChampionshipTableRaceScoreArgs.Response Execute(SetChampionshipTableRaceScoreArgs args)
        {
            lock (_lock)
            {
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    var table = _nhSession.QueryOver<ChampionshipTable>()
                        .Where(t => t.Championship.Id == args.ChampionshipId).List().FirstOrDefault();
                    if (table == null)
                    {
                        var championship = _nhSession.Get<RaceManagement.Core.Model.Championships.Championship>(
                            args.ChampionshipId);
                        if (championship == null)
                        {
                            throw new Exception($"Championship {args.ChampionshipId} not found");
                        }

                        // A new table starts with an empty Scores list, so the competitor lookup
                        // below finds nothing and adds the first row.
                        table = new ChampionshipTable()
                        {
                            Championship = championship, Scores = new List<CompetitorChampScores>()
                        };
                    }

                    var scores = table.Scores.FirstOrDefault(s => s.Competitor.Id == args.CompetitorId);
                    if (scores == null)
                    {
                        // An unknown competitor id is an error, as for the championship above.
                        var competitor = _nhSession.Get<RaceManagement.Core.Model.Competitor>(args.CompetitorId);
                        if (competitor == null)
                        {
                            throw new Exception($"Competitor {args.CompetitorId} not found");
                        }

                        // The new score row is added to the table's list before the score is set,
                        // so the write below lands in a row the table owns.
                        scores = new CompetitorChampScores(competitor);
                        table.Scores.Add(scores);
                    }

                    scores.SetScore(args.SessionTpeCode, args.RoundNumber, args.SessionTypeNumber, args.Score);
                    // An Id below 1 marks a table built above and not yet stored; for example, a
                    // table loaded from the database with Id 7 is not passed to Save.
                    if (table.Id < 1)
                    {
                        _nhSession.Save(table);
                    }

                    tx.Commit();
                }
            }

            return Success(new SetChampionshipTableRaceScoreArgs.Response());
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
