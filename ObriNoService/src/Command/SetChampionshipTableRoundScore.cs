/*
 * Handles the round-score command. The registered command type supplies the name, and the
 * implementation holds one NHibernate session. Inside a locked transaction it looks up the
 * championship's table, creates the table and the competitor's row when they are absent, records
 * the round score and commits. The lock and the session belong to each instance, so calls are
 * serialised only on the same implementation object. Disposing the implementation disposes the
 * session it was given.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command
{
    /// <summary>
    /// Pairs the round-score arguments and response with SetChampionshipTableScoreImpl as the type
    /// that runs the command.
    /// </summary>
    public class SetChampionshipTableRoundScore :
        CommandBase<SetChampionshipTableRoundScoreArgs, SetChampionshipTableRoundScoreArgs.Response,
            SetChampionshipTableScoreImpl>
    {
        #region Overrides of CommandBase<SetChampionshipTableRoundScoreArgs,SetChampionshipTableRoundScoreArgs.Response,SetChampionshipTableScoreImpl>

        public override string Name => SetChampionshipTableRoundScoreArgs.Command;

        #endregion
    }

    /// <summary>
    /// Sets a competitor's round score, creating the table and the competitor's row on first use.
    /// </summary>
    public class SetChampionshipTableScoreImpl :
        CommandImplBase<SetChampionshipTableRoundScoreArgs, SetChampionshipTableRoundScoreArgs.Response> 
    {
        /// <summary>
        /// Dispose disposes this injected session, so the session's lifetime ends with this
        /// implementation.
        /// </summary>
        private readonly ISession _nhSession;

        private readonly object _lock = new();
        public SetChampionshipTableScoreImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

        #region Overrides of CommandImplBase<SetChampionshipTableRoundScoreArgs,SetChampionshipTableRoundScoreArgs.Response>

        public override SetChampionshipTableRoundScoreArgs.Response Execute(SetChampionshipTableRoundScoreArgs args)
        {
            // Serialises calls on this instance so concurrent first scores cannot create two
            // tables.
            lock (_lock)
            {
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    
                    // Lists every table for the championship and keeps the first; any further
                    // matches are ignored, and no match yields null.
                    var table = _nhSession.QueryOver<ChampionshipTable>()
                        .Where(t => t.Championship.Id == args.ChampionshipId).List().FirstOrDefault();
                    if (table == null)
                    {
                        // A missing championship is not checked, so the table may be saved with a
                        // null championship.
                        table = new ChampionshipTable()
                        {
                            Championship =
                                _nhSession.Get<RaceManagement.Core.Model.Championships.Championship>(args
                                    .ChampionshipId),
                            Scores = new List<CompetitorChampScores>()
                        };
                        // Saved at once, unlike the race-score command, which saves after setting
                        // the score.
                        _nhSession.Save(table);
                    }

                    // Matches the row by competitor id; a table created just above has an empty
                    // list, so this finds nothing for it.
                    var scores = table.Scores.FirstOrDefault(s => s.Competitor.Id == args.CompetitorId);
                    if (scores == null)
                    {
                        var competitor = _nhSession.Get<RaceManagement.Core.Model.Competitor>(args.CompetitorId);
                        // An unknown competitor throws before any score is set, and the
                        // transaction is left uncommitted, including a table saved above within
                        // it.
                        if (competitor == null)
                            throw new System.Exception($"Competitor {args.CompetitorId} not found");
                        scores = new CompetitorChampScores(competitor);
                        table.Scores.Add(scores);
                    }

                    // No further Save call follows, because the table is either loaded or saved
                    // above and so tracked by the session; the changes are flushed when the
                    // transaction commits.
                    scores.SetRoundScore(args.RoundNumber, args.Score);
                    tx.Commit();
                }
            }

            return Success(new SetChampionshipTableRoundScoreArgs.Response());
        }

        #endregion

        #region Overrides of DisposableService

        /// <summary>
        /// Releases the injected session before the base cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

        #endregion
    }
}
