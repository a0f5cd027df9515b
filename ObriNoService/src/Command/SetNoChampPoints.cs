/*
 * Handles the no-points command. Within one transaction it loads the race entry by id, throws when
 * the entry is missing, and updates its championship and heat point exclusions from the arguments
 * before committing. Each flag is written only when the matching Ineligible property differs from
 * the requested value. The implementation owns its NHibernate session and disposes it on Dispose.
 */
using System;
using ObriNo.Core.Data;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;

namespace ObriNoService.Command
{
    public class SetNoChampPoints : CommandBase<SetNoChampPointsArgs, SetNoChampPointsArgs.Response, SetNoChampPointsImpl>
    {
        #region Overrides of CommandBase<SetNoChampPointsArgs,SetNoChampPointsArgs.Response,SetNoChampPointsImpl>

        public override string Name => SetNoChampPointsArgs.Command;

        #endregion
    }

    /// <summary>
    /// Flags an entry as excluded from championship and heat points.
    /// </summary>
    public class SetNoChampPointsImpl : CommandImplBase<SetNoChampPointsArgs, SetNoChampPointsArgs.Response>
    {
        private readonly ISession _nhSession;

        public SetNoChampPointsImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

        #region Overrides of CommandImplBase<SetNoChampPointsArgs,SetNoChampPointsArgs.Response>

        public override SetNoChampPointsArgs.Response Execute(SetNoChampPointsArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // NHibernate's Get returns null for an unknown id instead of throwing, which the
                // check below turns into an exception.
                var entry = _nhSession.Get<RaceManagement.Core.Model.RaceCompetitor>(args.RaceCompetitorId);

                if (entry == null)
                {
                    // Throwing inside the using block leaves the transaction uncommitted.
                    throw new Exception($"RaceCompetior {args.RaceCompetitorId} not found");
                }

                // Compares the Ineligible properties but writes the NoChampPoints and NoHeatPoints
                // properties, so each write happens only when the values differ.
                if (entry.IneligibleForChampPoints != args.NoChampPoints)
                {
                    // Example: IneligibleForChampPoints true with NoChampPoints false requested
                    // writes false; when both are already equal, this flag is left untouched.
                    entry.NoChampPoints = args.NoChampPoints;
                }

                if (entry.IneligibleForHeatPoints != args.NoHeatPoints)
                {
                    entry.NoHeatPoints = args.NoHeatPoints;
                }

                tx.Commit();

                // The response carries no data; returning inside the using block still disposes
                // the transaction after the commit.
                return Success(new SetNoChampPointsArgs.Response());
            }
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
