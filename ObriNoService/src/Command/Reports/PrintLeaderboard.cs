/*
 * Prints the leaderboard of one event. It first loads the event and then checks for a default
 * printer, so a missing event is reported before a missing printer. It builds the report from the
 * event alone, prepares it and returns it.
 */
using System;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Leaderboard;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintLeaderboard : CommandBase<PrintLeaderboardArgs, PrintLeaderboardArgs.Response, PrintLeaderboardImpl>
    {
        public override string Name => PrintLeaderboardArgs.Command;
    }

    public class PrintLeaderboardImpl : PrintReportCommandImplBase<PrintLeaderboardArgs, PrintLeaderboardArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;
        
        public PrintLeaderboardImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(PrintLeaderboardArgs args)
        {
            return new string[]
            {
                $"eid: {args.EventId}"
            };
        }

        /// <summary>
        /// Failures are plain Exceptions, and the first failed check decides the message.
        /// </summary>
        protected override IReport CreateReport(PrintLeaderboardArgs args, IReadOnlySession nhReadonlySession)
        {
            var evt = ((INhSession)nhReadonlySession).Get<Event>(args.EventId);
            if (evt == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // Takes the first printer flagged IsDefault. Take(1) stops SingleOrDefault from
            // throwing when more than one printer is flagged.
            var printer = ((INhSession)nhReadonlySession).QueryOver<Printer>()
                .Where(p => p.IsDefault)
                .Take(1)
                .SingleOrDefault();

            if (printer == null)
            {
                throw new Exception("No default printer");
            }

            // The report receives only the print processor and the event. The printer found above
            // is not passed to it.
            var report = new LeaderboardReport(_printProcessor, evt);
            
            report.PrepareDocument();

            return report;
        }
    }
}
