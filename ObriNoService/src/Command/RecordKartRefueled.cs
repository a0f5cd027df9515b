/*
 * Records that a kart was refueled now, storing the kart's lap count and run time at that moment
 * as its refuel baseline. In one transaction it loads the kart, calculates its usage for the
 * current UTC date, reads usage at the current time, and sets the three refuel fields on the kart
 * before committing.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Queries;
using ObriNo.Core;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command
{
    public class RecordKartRefueled : CommandBase<RecordKartRefueledArgs, RecordKartRefueledArgs.Response, RecordKartRefueledImpl>
    {
        public override string Name => RecordKartRefueledArgs.Command;
    }

    public class RecordKartRefueledImpl : CommandImplBase<RecordKartRefueledArgs, RecordKartRefueledArgs.Response>
    {
        private readonly ISession _nhSession;

        public RecordKartRefueledImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

        public override RecordKartRefueledArgs.Response Execute(RecordKartRefueledArgs args)
        {
            using var tx = _nhSession.BeginTransactionEx();

            var kart = _nhSession.Get<Kart>(args.KartId);
            // An unknown kart id ends the command with an exception, and the transaction is
            // disposed without a commit.
            if (kart == null)
            {
                throw new Exception($"Kart {args.KartId} not found");
            }

            // A single timestamp is taken, so the refuel time, the usage date and the usage
            // reading all refer to the same moment.
            var now = DateTime.UtcNow;

            // Usage is calculated for today's UTC date before it is read on the next line, both
            // within the same transaction.
            KartMaintenanceQueries.CalculateKartUsage(_nhSession, kart, now.Date);
            var usageAtNow = KartMaintenanceQueries.GetKartUsageAt(_nhSession, kart, default, now);

            kart.LastRefueled = now;
            // Item1 of the usage tuple is stored as the lap count and Item2 as the run time.
            kart.LapsAtLastRefuel = usageAtNow.Item1;
            kart.RunTimeAtLastRefuel = usageAtNow.Item2;
            tx.Commit();

            return Success(new RecordKartRefueledArgs.Response());
        }

        /// <summary>
        /// The NHibernate session is disposed along with this command, so the command owns it for
        /// its lifetime.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
