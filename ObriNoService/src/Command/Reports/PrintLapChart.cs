/*
 * Exposes the lap chart command and its implementation. The implementation loads the requested
 * sessions by id and passes them as an array to a lap chart report, which is prepared before it is
 * returned. No default printer or session existence check is made here. Ids that match no session
 * are simply absent from the array.
 */
using System.Linq;

using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Extensions;
using ObriNo.Reports.LapChart;
using ObriNoService.Contracts.Command.Reports;

using NHibernate.Criterion.Lambda;
using NHibernate.Linq;

using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintLapChart : CommandBase<Contracts.Command.Reports.PrintLapChartArgs, Contracts.Command.Reports.PrintLapChartArgs.Response, PrintLapChartImpl>
    {
        #region Overrides of CommandBase

        public override string Name => Contracts.Command.Reports.PrintLapChartArgs.Command;

        #endregion
    }

    public class PrintLapChartImpl : PrintReportCommandImplBase<Contracts.Command.Reports.PrintLapChartArgs, Contracts.Command.Reports.PrintLapChartArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintLapChartImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        #region Overrides of PrintReportCommandImplBase<PrintLapChartArgs,PrintLapChartArgs.Response>

        protected override string[] FormatTransactionLogArgs(Contracts.Command.Reports.PrintLapChartArgs args)
        {
            // Session ids are joined with '|', so ids 4 and 7 log as "sids: 4|7".
            return new[] { "sids: " + string.Join("|", args.SessionIds) };
        }

        protected override IReport CreateReport(Contracts.Command.Reports.PrintLapChartArgs args, IReadOnlySession nhReadonlySession)
        {
            // No ordering is applied, so the array follows the order the query returns, not the
            // order of args.SessionIds.
            var sessions = nhReadonlySession.QueryOver<Session>()
                .WhereRestrictionOn(x => x.Id).IsIn(args.SessionIds)
                .List().ToArray();

            // The array may be empty when none of the ids match, and a report is still built and
            // returned.
            var report = new LapChartReport(_printProcessor, sessions);
            report.PrepareDocument();

            return report;
        }
        #endregion
    }
}
