/*
 * Builds a formation analysis report across one or more sessions chosen by id. The command class
 * binds the args and response types to the name from its args. The implementation logs the ids and
 * loads the sessions in a single query. It passes whatever sessions were found to the report and
 * prepares the report before returning it.
 */
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Formation;
using ObriNoService.Contracts.Command.Reports;
using NHibernate.Criterion;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System.Linq;

namespace ObriNoService.Command.Reports
{
    public class PrintFormationAnalysis : CommandBase<
        PrintFormationAnalysisArgs,
        PrintFormationAnalysisArgs.Response,
        PrintFormationAnalysisImpl>
    {
        public override string Name => PrintFormationAnalysisArgs.Command;
    }

    public class PrintFormationAnalysisImpl : PrintReportCommandImplBase<
        PrintFormationAnalysisArgs, PrintFormationAnalysisArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintFormationAnalysisImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(
            PrintFormationAnalysisArgs args)
        {
            // Session ids are joined with a pipe, so ids 3 and 7 log as "sids: 3|7", and an empty
            // list logs as "sids: ".
            return new[] { "sids: " + string.Join("|", args.SessionIds) };
        }

        protected override IReport? CreateReport(
            PrintFormationAnalysisArgs args, IReadOnlySession nhReadonlySession)
        {
            // A single IN query loads the sessions; ids with no row are dropped without error, and
            // there is no ORDER BY, so results need not follow the order of SessionIds.
            var sessions = nhReadonlySession
                .QueryOver<Session>()
                .WhereRestrictionOn(x => x.Id)
                .IsIn(args.SessionIds)
                .List();

            // The report is built even when no session matched, in which case it receives an empty
            // array.
            var report = new FormationAnalysisReport(
                _printProcessor, sessions.ToArray());
            report.PrepareDocument();

            return report;
        }
    }
}
