/*
 * Records a safety check for each listed kart at the given completion time. Each record stores the
 * kart's laps and run time at that moment. Within one transaction, each kart's usage is calculated
 * for the day of the check and then read at the exact check time, and a log row is saved. After
 * commit, one KartSafetyChecked message is sent per kart id. An unknown kart throws mid-loop, so
 * nothing is committed and no messages are sent.
 */
using System;
using ObriNo.Core;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Notification;
using ObriNoService.Queries;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command.Maintenance
{
    public class RecordKartSafetyCheck : CommandBase<RecordKartSafetyChecksArgs, RecordKartSafetyChecksArgs.Response, RecordKartSafetyCheckImpl>
    {
        public override string Name => RecordKartSafetyChecksArgs.Command;
    }

    public class RecordKartSafetyCheckImpl : CommandImplBase<RecordKartSafetyChecksArgs, RecordKartSafetyChecksArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public RecordKartSafetyCheckImpl(
            ISession nhSession,
            IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override RecordKartSafetyChecksArgs.Response Execute(RecordKartSafetyChecksArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // Duplicate kart ids are not filtered, so each occurrence saves its own log row
                // and later sends its own message.
                foreach (var kartId in args.KartIds)
                {
                    var kart = _nhSession.Get<Kart>(kartId);
                    if (kart == null)
                    {
                        throw new Exception($"Kart {kartId} not found");
                    }

                    // Runs before the read on the next line so that the usage read can draw on it.
                    // It is given only the calendar date, so a check finished mid-afternoon passes
                    // midnight of that same day.
                    KartMaintenanceQueries.CalculateKartUsage(_nhSession, kart, args.TimeChecksCompleted.Date);
                    // Reads usage at the full completion timestamp. The tuple's Item1 becomes the
                    // laps at the check and Item2 the run time at the check.
                    var usageAt = KartMaintenanceQueries.GetKartUsageAt(_nhSession, kart, null, args.TimeChecksCompleted);

                    _nhSession.Save(new KartSafetyCheckLog
                    {
                        Kart = kart,
                        CheckTime = args.TimeChecksCompleted,
                        CheckedBy = args.ChecksPerformedBy,
                        LapsAtCheck = usageAt.Item1,
                        RunTimeAtCheck = usageAt.Item2
                    });
                }

                // Every log row is committed together only after all karts have been found and
                // processed.
                tx.Commit();
            }

            // Notifications go out after the commit, one per kart id in input order.
            foreach (var kartId in args.KartIds)
            {
                _messenger.Send(new KartSafetyChecked { KartId = kartId });
            }
            return Success(new RecordKartSafetyChecksArgs.Response());
        }

        /// <summary>
        /// The injected session belongs to this instance and is disposed before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
