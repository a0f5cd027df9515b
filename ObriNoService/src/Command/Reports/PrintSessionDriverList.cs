/*
 * Prints the competitor lists for a set of sessions. A default printer must exist, otherwise an
 * exception is thrown. The requested session ids are then loaded, and a report over all matched
 * sessions is built and prepared. When no id matches, no report is built and null is returned
 * rather than an exception being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.SessionCompetitorList;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintSessionDriverList : CommandBase<PrintSessionDriverListArgs, PrintSessionDriverListArgs.Response, PrintSessionDriverListImpl>
    {
        public override string Name => PrintSessionDriverListArgs.Command;
    }

    public class PrintSessionDriverListImpl : PrintReportCommandImplBase<PrintSessionDriverListArgs, PrintSessionDriverListArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintSessionDriverListImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        /// <summary>
        /// With session ids 4 and 7 this yields the single string "sids: 4|7".
        /// </summary>
        protected override string[] FormatTransactionLogArgs(PrintSessionDriverListArgs args)
        {
            return new string[]
            {
                $"sids: {String.Join("|", args.SessionIds)}"
            };
        }

        protected override IReport CreateReport(PrintSessionDriverListArgs args, IReadOnlySession nhReadonlySession)
        {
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

            // Stays null unless at least one session matches, and that null is what the method
            // returns.
            ReportBase report = null;
            
            var sessions = ((INhSession)nhReadonlySession).QueryOver<Session>()
                    .WhereRestrictionOn(s => s.Id)
                    .IsIn(args.SessionIds)
                    .List();

                if (sessions.Any())
                {
                    var event_ = sessions.First().Event;

                    // The report is built from the sessions alone. Unlike the bumper report, no
                    // event is passed to it.
                    report = new SessionCompetitorListReport(_printProcessor, sessions);
                    
                    report.PrepareDocument();
                }

            return report;
        }
    }
}
