/*
 * Prints the race start report for a single session. The session is loaded by id and must exist,
 * and it is passed as a one-element array to the race start report, which is prepared before
 * return. Unlike the grid commands, no default printer check is made here.
 */
using System;

using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.RaceStart;

using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintRaceStartReport : CommandBase<Contracts.Command.Reports.PrintRaceStartReportArgs, Contracts.Command.Reports.PrintRaceStartReportArgs.Response, PrintRaceStartReportImpl>
    {
        #region Overrides of CommandBase

        public override string Name => Contracts.Command.Reports.PrintRaceStartReportArgs.Command;

        #endregion
    }

    public class PrintRaceStartReportImpl : PrintReportCommandImplBase<Contracts.Command.Reports.PrintRaceStartReportArgs, Contracts.Command.Reports.PrintRaceStartReportArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintRaceStartReportImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor) : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        #region Overrides of PrintReportCommandImplBase<PrintRaceStartReportArgs,PrintRaceStartReportArgs.Response>

        protected override string[] FormatTransactionLogArgs(Contracts.Command.Reports.PrintRaceStartReportArgs args)
        {
            // Only the single session id is logged.
            return new[] { $"sid: {args.SessionId}" };
        }

        protected override IReport CreateReport(ObriNoService.Contracts.Command.Reports.PrintRaceStartReportArgs args, IReadOnlySession nhReadonlySession)
        {
            // A missing session stops the command with its id in the message, before any report is
            // built.
            var session = nhReadonlySession.Get<Session>(args.SessionId);

            if (session == null)
            {
                throw new Exception($"Session {args.SessionId} not found");
            }

            // The report takes a sequence of sessions; this command always passes exactly one.
            var report = new RaceStartReport(_printProcessor, new[] { session});
            
            report.PrepareDocument();

            return report;
        }

        #endregion
    }
}
