/*
 * Sets the penalty on one competitor's score row in a championship table, inside a transaction on
 * a writable session. If the championship has no table, the method throws before committing. If
 * the competitor has no score row, nothing is changed, yet the transaction still commits and
 * success is returned. The penalty change is saved on commit through the session's change
 * tracking, with no explicit save call.
 */
using System;
using System.Linq;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Championships;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class SetChampionshipScorePenalty : CommandBase<SetChampionshipScorePenaltyArgs, SetChampionshipScorePenaltyArgs.Response, SetChampionshipScorePenaltyImpl>
    {
        public override string Name => SetChampionshipScorePenaltyArgs.Command;
    }

    public class SetChampionshipScorePenaltyImpl : CommandImplBase<SetChampionshipScorePenaltyArgs, SetChampionshipScorePenaltyArgs.Response>
    {
        private readonly ISession _nhSession;

        public SetChampionshipScorePenaltyImpl( ISession nhSession )
        {
            _nhSession = nhSession;
        }

        public override SetChampionshipScorePenaltyArgs.Response Execute( SetChampionshipScorePenaltyArgs args )
        {
            using ( ITransaction transaction = _nhSession.BeginTransactionEx( ) )
            {
                // get the table for the requested championship
                var tables = _nhSession
                    .QueryOver<ChampionshipTable>( )
                    .Where( t => t.Championship.Id == args.ChampionshipId )
                    .List( );

                // When several tables match the championship, only the first one returned is
                // updated.
                var table = tables.FirstOrDefault( );

                if ( table == null )
                    throw new Exception( $"No table found for championship {args.ChampionshipId}" );

                var championshipScoreRow = table.Scores.FirstOrDefault( s => s.Competitor.Id == args.CompetitorId );

                if ( championshipScoreRow != null )
                    championshipScoreRow.Penalty = args.Penalty;

                // Without this commit, disposing the transaction would discard the penalty change,
                // which is also what happens when the throw above fires.
                transaction.Commit( );
            }

            return Success( new SetChampionshipScorePenaltyArgs.Response { } );
        }

        /// <summary>
        /// The writable session is disposed with the command, after the transaction scope has
        /// already ended.
        /// </summary>
        public override void Dispose( )
        {
            _nhSession.Dispose( );

            base.Dispose( );
        }
    }
}
