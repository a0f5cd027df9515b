/*
 * Prints lap times for chosen competitors of one event. It loads the event by id and fails if it
 * is absent, then passes the competitor ids and session ids unchanged to the report, which is
 * prepared and returned.
 */
using System;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.CompetitorLaptimes;
using ObriNoService.Contracts.Command;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintCompetitorLaptimes : CommandBase<PrintCompetitorLaptimesArgs, PrintCompetitorLaptimesArgs.Response, PrintCompetitorLaptimesImpl>
    {
        public override string Name => PrintCompetitorLaptimesArgs.Command;
    }

    public class PrintCompetitorLaptimesImpl : PrintReportCommandImplBase<PrintCompetitorLaptimesArgs, PrintCompetitorLaptimesArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintCompetitorLaptimesImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        /// <summary>
        /// Only the session ids go into these strings. The event id and competitor ids are left
        /// out.
        /// </summary>
        protected override string[] FormatTransactionLogArgs(PrintCompetitorLaptimesArgs args)
        {
            return new string[]
            {
                $"sids: {string.Join("|", args.SessionIds)}"
            };
        }

        protected override IReport CreateReport(PrintCompetitorLaptimesArgs args, IReadOnlySession nhReadonlySession)
        {
            // Get by primary key returns null for an unknown id, which leads to the exception
            // below.
            var event_ = ((INhSession)nhReadonlySession).Get<Event>(args.EventId);
            if (event_ == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // Competitor and session filtering happens inside the report. Here the ids are passed
            // through without being checked against the database.
            var report = new CompetitorLaptimesReport(_printProcessor, event_, args.EventCompetitorIds, args.SessionIds);
              
            report.PrepareDocument();

            return report;
        }
    }
}
