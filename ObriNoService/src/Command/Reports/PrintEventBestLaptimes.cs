/*
 * Prints the best lap times of one event. It loads the event by id and fails if it is absent. It
 * then builds the report with the official-sessions restriction and the per-class print limit
 * taken straight from the arguments, and prepares the report before returning it.
 */
using System;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.BestLaptimes;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintEventBestLaptimes : CommandBase<PrintEventBestLaptimesArgs, PrintEventBestLaptimesArgs.Response, PrintEventBestLaptimesImpl>
    {
        public override string Name => PrintEventBestLaptimesArgs.Command;
    }

    public class PrintEventBestLaptimesImpl : PrintReportCommandImplBase<PrintEventBestLaptimesArgs, PrintEventBestLaptimesArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintEventBestLaptimesImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(PrintEventBestLaptimesArgs args)
        {
            return new string[]
            {
                $"eid: {args.EventId}"
            };
        }

        /// <summary>
        /// Any failure here is a plain Exception whose message holds the missing event id.
        /// </summary>
        protected override IReport CreateReport(PrintEventBestLaptimesArgs args, IReadOnlySession nhReadonlySession)
        {
            var event_ = ((INhSession)nhReadonlySession).Get<Event>(args.EventId);
            if (event_ == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // RestrictToOfficialSessions and MaxToPrintPerClass are passed on without checks, so
            // any range rules are enforced by the report.
            var report = new BestLaptimesReport(_printProcessor, event_, args.RestrictToOfficialSessions, args.MaxToPrintPerClass);
              
            report.PrepareDocument();

            return report;
        }
    }
}
