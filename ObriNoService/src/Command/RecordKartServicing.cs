/*
 * Logs that a service item was done on a kart and then announces it. In one transaction it loads
 * the kart and the service item, calculates and reads the kart's usage at the current time, and
 * saves a new service log entry carrying that lap count and run time. A KartItemServiced message
 * is sent only after the commit.
 */
using System;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Queries;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command
{
    public class RecordKartServicing : CommandBase<RecordKartServicingArgs, RecordKartServicingArgs.Response, RecordKartServicingImpl>
    {
        public override string Name => RecordKartServicingArgs.Command;
    }

    public class RecordKartServicingImpl : CommandImplBase<RecordKartServicingArgs, RecordKartServicingArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public RecordKartServicingImpl(
            ISession nhSession,
            IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override RecordKartServicingArgs.Response Execute(RecordKartServicingArgs args)
        {
            using var tx = _nhSession.BeginTransactionEx();

            var kart = _nhSession.Get<Kart>(args.KartId);
            // A missing kart or service item throws before anything is saved, and the transaction
            // is not committed.
            if (kart == null)
            {
                throw new Exception($"Kart {args.KartId} not found");
            }
            var serviceItem = _nhSession.Get<ServiceItem>(args.ServiceItemId);
            if (serviceItem == null)
            {
                throw new Exception($"ServiceItem {args.ServiceItemId} not found");
            }

            var now = DateTime.UtcNow;

            // This follows the same order as the refuel command: usage is calculated for today's
            // UTC date and then read at now, with Item1 as laps and Item2 as run time.
            KartMaintenanceQueries.CalculateKartUsage(_nhSession, kart, now.Date);
            var usageAtNow = KartMaintenanceQueries.GetKartUsageAt(_nhSession, kart, default, now);

            // LastChanged takes a fresh DateTime.UtcNow rather than the stored now, so it can
            // differ slightly from the moment used for the usage reading.
            _nhSession.Save(
                new KartServiceLog
                    {
                        Kart = kart,
                        ServiceItem = serviceItem,
                        LastChanged = DateTime.UtcNow,
                        ChangedBy = args.ServicedBy,
                        LapsAtLastChange = usageAtNow.Item1,
                        RunTimeAtLastChange = usageAtNow.Item2
                    });
            tx.Commit();

            // The message is sent after Commit, so if the commit throws, no message goes out.
            _messenger.Send(new KartItemServiced { KartId = args.KartId, ServiceItemId = args.ServiceItemId });

            return Success(new RecordKartServicingArgs.Response());
        }

        /// <summary>
        /// The NHibernate session is disposed with the command.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
