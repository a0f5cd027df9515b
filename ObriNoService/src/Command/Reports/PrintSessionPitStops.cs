/*
 * Builds a pit stop report for a set of sessions chosen by id. The command class binds the args
 * and response types to the name from its args. The implementation logs the ids and throws when no
 * printer is marked default. It then loads the sessions in one IN query and builds and prepares
 * the report only when at least one session was found. When none match, it returns null.
 */
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.PitStops;
using ObriNoService.Contracts.Command.Reports;
using NHibernate.Criterion;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System;
using System.Linq;

namespace ObriNoService.Command.Reports
{
    public class PrintSessionPitStops : CommandBase<
        PrintSessionPitStopsArgs,
        PrintSessionPitStopsArgs.Response,
        PrintSessionPitStopsImpl>
    {
        public override string Name => PrintSessionPitStopsArgs.Command;
    }

    public class PrintSessionPitStopsImpl : PrintReportCommandImplBase<
        PrintSessionPitStopsArgs, PrintSessionPitStopsArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintSessionPitStopsImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(
            PrintSessionPitStopsArgs args)
        {
            // Same pipe-joined format as the other session reports, so ids 3 and 7 log as "sids:
            // 3|7".
            return new[] { "sids: " + string.Join("|", args.SessionIds) };
        }

        protected override IReport? CreateReport(
            PrintSessionPitStopsArgs args, IReadOnlySession nhReadonlySession)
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

            // Ids with no matching row are dropped without error.
            var sessions = nhReadonlySession
                .QueryOver<Session>()
                .WhereRestrictionOn(s => s.Id)
                .IsIn(args.SessionIds)
                .List();

            // A null report is what the base class receives when none of the requested sessions
            // exist.
            ReportBase? report = null;
            if (sessions.Any())
            {
                var event_ = sessions.First().Event;
                // Unlike the best lap times report, this one receives only the sessions and no
                // event.
                report = new PitStopsReport(_printProcessor, sessions);
                report.PrepareDocument();
            }

            return report;
        }
    }
}
