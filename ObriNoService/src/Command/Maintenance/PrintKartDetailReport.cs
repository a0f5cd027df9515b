/*
 * Each maintenance command is a pair: a small class that ties a command name to its argument,
 * response and implementation types, and an implementation that does the work. The kart detail
 * print loads one kart with its class, its service, component, report, safety-check and usage
 * logs, and the default promoter. It then checks that a default printer exists and hands a
 * prepared KartDetailReport back to the print base class. The write commands change entities
 * inside a transaction and send a notification only after the commit. The kart report query
 * projects rows straight into DTOs.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Reports;
using ObriNo.Reports.KartDetail;
using ObriNoService.Command.Reports;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Notification;
using ObriNoService.Contracts.Notification.Maintenance;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;
using Kart = RaceManagement.Core.Model.Maintenance.Kart;

namespace ObriNoService.Command.Maintenance
{
    /// <summary>
    /// Only supplies the command name; the generic arguments choose the args, response and
    /// implementation types used for this command.
    /// </summary>
    public class PrintKartDetailReport : CommandBase<
        PrintKartDetailReportArgs,
        PrintKartDetailReportArgs.Response,
        PrintKartDetailReportImpl>
    {
        public override string Name => PrintKartDetailReportArgs.Command;
    }

    public class PrintKartDetailReportImpl : PrintReportCommandImplBase<
        PrintKartDetailReportArgs,
        PrintKartDetailReportArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintKartDetailReportImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor) 
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        /// <summary>
        /// Returns an empty array, so this print adds no argument strings to the transaction log,
        /// unlike the result print, which lists its session ids.
        /// </summary>
        protected override string[] FormatTransactionLogArgs(PrintKartDetailReportArgs args)
        {
            return new string[0];
        }

        protected override IReport CreateReport(PrintKartDetailReportArgs args, IReadOnlySession nhReadonlySession)
        {
            // Get kart
            var kart = nhReadonlySession.Query<Kart>().Where(k => k.Id == args.KartId).Fetch(k => k.Class).FirstOrDefault();
            // The query above fetches Class in the same round trip as the kart, so the report can
            // read the class without a lazy load. An unknown KartId gives null here and aborts the
            // report.
            if (kart == null)
            {
                throw new Exception($"Kart {args.KartId} not found");
            }

            // Each log is a separate query that compares against the kart entity and is fully read
            // into a list before the report is built.
            var serviceLog = nhReadonlySession.Query<KartServiceLog>().Where(l => l.Kart == kart).ToList();
            var componentLog = nhReadonlySession.Query<KartComponentLog>().Where(l => l.Kart == kart).ToList();
            var reportLog = nhReadonlySession.Query<KartReport>().Where(r => r.Kart == kart).ToList();
            var safetyCheckLog = nhReadonlySession.Query<KartSafetyCheckLog>().Where(c => c.Kart == kart).ToList();
            var usageLog = nhReadonlySession.Query<KartUsageLog>().Where(l => l.Kart == kart).ToList();

            // Get promoter
            var promoter = nhReadonlySession.QueryOver<global::RaceManagement.Core.Model.Promoter>().Where(p => p.IsDefaultPromoter).SingleOrDefault();
            // Exactly one promoter is expected to be flagged default; with none, the report stops
            // here.
            if (promoter == null)
            {
                throw new Exception("No default promoter found");
            }

            // if there's no default printer then abort
            if (nhReadonlySession.QueryOver<global::RaceManagement.Core.Model.Printer>().Where(p => p.IsDefault).Take(1).SingleOrDefault() == null)
            {
                // Take(1) keeps several default printers from breaking SingleOrDefault; only
                // existence is tested, and the printer itself is not passed to the report.
                throw new Exception("No default printer");
            }

            // return report
            var report = new KartDetailReport(_printProcessor, promoter, kart, componentLog, serviceLog, reportLog, safetyCheckLog, usageLog);
            // The document is built before the report is returned, so the caller gets it ready to
            // print.
            report.PrepareDocument();
            return report;
        }
    }

    public class AddKartReport : CommandBase<
        AddKartReportArgs,
        AddKartReportArgs.Response,
        AddKartReportImpl>
    {
        public override string Name => AddKartReportArgs.Command;
    }

    public class AddKartReportImpl : CommandImplBase<
        AddKartReportArgs,
        AddKartReportArgs.Response>
    {
        /// <summary>
        /// Owned by this command: Dispose disposes it.
        /// </summary>
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddKartReportImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddKartReportArgs.Response Execute(AddKartReportArgs args)
        {
            using (var txn = _nhSession.BeginTransactionEx())
            {
                var kartReport = new global::RaceManagement.Core.Model.Maintenance.KartReport
                {
                    // Load gives a reference by id without reading the kart, so an unknown KartId
                    // is not caught before Save.
                    Kart = _nhSession.Load<Kart>(args.KartId),
                    Notes = args.Text,
                    WhenReported = DateTime.UtcNow
                };
                _nhSession.Save(kartReport);

                txn.Commit();
            }

            // Sent after the using block, so a failed commit throws before any notification goes
            // out.
            _messenger.Send(new KartReportAdded
            {
                KartId = args.KartId,
            });

            return Success(new AddKartReportArgs.Response());
        }

        public override void Dispose()
        {
            // The session is disposed before the base class cleans up.
            _nhSession.Dispose();
            base.Dispose();
        }
    }

    public class UpdateMechanic : CommandBase<
        UpdateMechanicArgs,
        UpdateMechanicArgs.Response,
        UpdateMechanicImpl>
    {
        public override string Name => UpdateMechanicArgs.Command;
    }

    public class UpdateMechanicImpl : CommandImplBase<
        UpdateMechanicArgs,
        UpdateMechanicArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateMechanicImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateMechanicArgs.Response Execute(UpdateMechanicArgs args)
        {
            // Declared outside the transaction so the id can still be sent once the transaction is
            // disposed.
            int mechanicId;
            using (var txn = _nhSession.BeginTransactionEx())
            {
                // Get queries by id and returns null when none exists, which turns into an
                // exception before any change is made.
                var mechanic = _nhSession.Get<global::RaceManagement.Core.Model.Maintenance.Mechanic>(args.Id);
                if (mechanic == null)
                {
                    throw new Exception($"Unable to find mechanic {args.Id}");
                }

                // No Update call is needed: the entity came from this session, so its changes are
                // flushed on commit.
                mechanic.Name = args.Name;
                mechanic.Archived = args.Archived;

                txn.Commit();

                mechanicId = mechanic.Id;
            }

            _messenger.Send(new MechanicUpdated
            {
                MechanicId = mechanicId,
            });

            return Success(new UpdateMechanicArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }

    public class AddMechanic : CommandBase<
        AddMechanicArgs,
        AddMechanicArgs.Response,
        AddMechanicImpl>
    {
        public override string Name => AddMechanicArgs.Command;
    }

    public class AddMechanicImpl : CommandImplBase<
        AddMechanicArgs,
        AddMechanicArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddMechanicImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddMechanicArgs.Response Execute(AddMechanicArgs args)
        {
            int mechanicId;
            using (var txn = _nhSession.BeginTransactionEx())
            {
                var mechanic = new global::RaceManagement.Core.Model.Maintenance.Mechanic
                {
                    Name = args.Name,
                    Archived = false,
                };
                _nhSession.Save(mechanic);

                txn.Commit();

                // Read after Save and Commit, so the id assigned when the mechanic was stored is
                // the one in the notification.
                mechanicId = mechanic.Id;
            }

            _messenger.Send(new MechanicAdded
            {
                MechanicId = mechanicId,
            });

            return Success(new AddMechanicArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }

    public class GetKartReports : CommandBase<
        GetKartReportsArgs,
        GetKartReportsArgs.Response,
        GetKartReportsImpl>
    {
        public override string Name => GetKartReportsArgs.Command;
    }

    public class GetKartReportsImpl : CommandImplBase<
        GetKartReportsArgs,
        GetKartReportsArgs.Response>
    {
        /// <summary>
        /// Read-only session: this command only queries.
        /// </summary>
        private readonly IReadOnlySession _nhSession;

        public GetKartReportsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetKartReportsArgs.Response Execute(GetKartReportsArgs args)
        {
            // Load reports
            var query = _nhSession.Query<KartReport>();
            // By default only reports with no WhenAcknowledged are listed; ShowAcknowledged = true
            // returns every report.
            if (!args.ShowAcknowledged)
            {
                query = query.Where(r => r.WhenAcknowledged == null);
            }

            // The projection runs in the query, joining Kart and its Class for the number colours,
            // so no entities are loaded.
            var rows = query.Select(r => new ObriNoService.Contracts.Dto.Maintenance.KartReportInfo
            {
                KartReportId = r.Id,
                KartId = r.Kart.Id,
                KartName = r.Kart.Name,
                KartNumber = r.Kart.Number,
                KartNumberBgColour = r.Kart.Class.NumberBgColour,
                KartNumberFgColour = r.Kart.Class.NumberFgColour,
                Notes = r.Notes,
                WhenReported = r.WhenReported,
                WhenAcknowledged = r.WhenAcknowledged,
            }).ToArray();

            return Success(new GetKartReportsArgs.Response
            {
                Reports = rows,
            });
        }

        public override void Dispose()
        {
            // Disposed here because this command owns the session it was given.
            _nhSession.Dispose();
            base.Dispose();
        }
    }

    public class GetUpcomingServiceItems : CommandBase<
        GetUpcomingServiceItemsArgs,
        GetUpcomingServiceItemsArgs.Response,
        GetUpcomingServiceItemsImpl>
    {
        public override string Name => GetUpcomingServiceItemsArgs.Command;
    }
}
