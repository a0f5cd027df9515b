/*
 * Builds a best lap times report for a set of sessions chosen by id. The command class binds the
 * args and response types to the name from its args. The implementation logs the ids and throws
 * when no printer is marked default. It then loads the sessions in one query and, if any were
 * found, builds the report from the first session's event and the sessions, then prepares it. When
 * no session matches, the command returns null and produces no report.
 */
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.BestLaptimes;
using ObriNoService.Contracts.Command.Reports;
using NHibernate.Criterion;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System;
using System.Linq;

namespace ObriNoService.Command.Reports
{
    public class PrintSessionBestLaptimes : CommandBase<
        PrintSessionBestLaptimesArgs,
        PrintSessionBestLaptimesArgs.Response,
        PrintSessionBestLaptimesImpl>
    {
        public override string Name => PrintSessionBestLaptimesArgs.Command;
    }

    public class PrintSessionBestLaptimesImpl : PrintReportCommandImplBase<
        PrintSessionBestLaptimesArgs, PrintSessionBestLaptimesArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintSessionBestLaptimesImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(
            PrintSessionBestLaptimesArgs args)
        {
            // Ids are pipe-joined in the log, for example "sids: 3|7".
            return new[] { "sids: " + string.Join("|", args.SessionIds) };
        }

        protected override IReport? CreateReport(
            PrintSessionBestLaptimesArgs args, IReadOnlySession nhReadonlySession)
        {
            var defaultPrinter =
                nhReadonlySession
                    .QueryOver<Printer>()
                    .Where(p => p.IsDefault)
                    .Take(1)
                    .SingleOrDefault();
            if (defaultPrinter is null)
            {
                throw new Exception("No default printer");
            }

            // Unknown ids are skipped silently, so the list can be shorter than SessionIds or
            // empty.
            var sessions = nhReadonlySession
                .QueryOver<Session>()
                .WhereRestrictionOn(s => s.Id)
                .IsIn(args.SessionIds)
                .List();

            // Stays null when no session matches; CreateReport's nullable return type allows this.
            ReportBase? report = null;
            if (sessions.Any())
            {
                // The event is taken from the first loaded session only; the events of the other
                // sessions are not compared against it.
                var event_ = sessions.First().Event;
                report = new SessionBestLaptimesReport(
                    _printProcessor, event_, sessions);
                report.PrepareDocument();
            }

            return report;
        }
    }
}
