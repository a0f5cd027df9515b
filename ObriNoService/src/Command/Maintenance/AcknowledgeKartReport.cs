/*
 * Marks a stored kart report as acknowledged by stamping the current UTC time on it, then
 * broadcasts a KartReportAcknowledged notification. The command class only supplies the name it is
 * registered under. The Impl class does the work against an NHibernate session it is given and
 * later disposes.
 */
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;
using ObriNo.Core;
using NHibernate;
using System;
using NHibernate.Transform;

namespace ObriNoService.Command.Maintenance
{
    public class AcknowledgeKartReport : CommandBase<AcknowledgeKartReportArgs, AcknowledgeKartReportArgs.Response, AcknowledgeKartReportImpl>
    {
        public override string Name => AcknowledgeKartReportArgs.Command;
    }

    public class AcknowledgeKartReportImpl : CommandImplBase<AcknowledgeKartReportArgs, AcknowledgeKartReportArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AcknowledgeKartReportImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AcknowledgeKartReportArgs.Response Execute(AcknowledgeKartReportArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // A missing report throws before the commit, so nothing changes and no
                // notification goes out.
                var report = _nhSession.Get<KartReport>(args.KartReportId);
                if (report == null)
                {
                    throw new Exception($"Unable to find kart report {args.KartReportId}");
                }

                report.WhenAcknowledged = DateTime.UtcNow;
                tx.Commit();
            }

            // Sent only after the commit succeeds; KartId comes from the request arguments, not
            // from the loaded report.
            _messenger.Send(new KartReportAcknowledged
            {
                KartId = args.KartId,
                KartReportId = args.KartReportId
            });

            return Success(new AcknowledgeKartReportArgs.Response());
        }

        public override void Dispose()
        {
            // Disposes the injected session along with the command.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
