/*
 * Builds the printable bumper non-compliance report for a set of sessions. Two steps run in order:
 * a default printer must exist, and at least one of the requested session ids must match a stored
 * session, otherwise an exception is thrown. The report gets the event of the first loaded
 * session, all matched sessions and a footer text from the timing settings, which are loaded once
 * when the implementation is constructed. The document is prepared before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.BumperNonCompliance;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command.Reports
{
    /// <summary>
    /// Ties the command name to its argument, response and implementation types.
    /// </summary>
    public class PrintBumperNonCompliance : CommandBase<PrintBumperNonComplianceArgs, PrintBumperNonComplianceArgs.Response, PrintBumperNonComplianceImpl>
    {
        public override string Name => PrintBumperNonComplianceArgs.Command;
    }

    public class PrintBumperNonComplianceImpl : PrintReportCommandImplBase<PrintBumperNonComplianceArgs, PrintBumperNonComplianceArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;
        private readonly ITimingSettings _timingSettings;

        public PrintBumperNonComplianceImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor, ITimingSettings timingSettings)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
            _timingSettings = timingSettings;
            // Loads the settings here so that BumperReportFooterText, read in CreateReport, holds
            // the loaded values. Each implementation instance loads them once.
            _timingSettings.Load();
        }

        /// <summary>
        /// With session ids 4 and 7 this yields the single string "sids: 4|7".
        /// </summary>
        protected override string[] FormatTransactionLogArgs(PrintBumperNonComplianceArgs args)
        {
            return new string[]
            {
                $"sids: {String.Join("|", args.SessionIds)}"
            };
        }

        protected override IReport CreateReport(PrintBumperNonComplianceArgs args, IReadOnlySession nhReadonlySession)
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

            var sessions = ((INhSession)nhReadonlySession).QueryOver<Session>()
                .WhereRestrictionOn(s => s.Id)
                .IsIn(args.SessionIds)
                .List();

            if (!sessions.Any())
            {
                throw new Exception("No sessions selected");
            }

            // The event is taken from whichever session the query returned first.
            var event_ = sessions.First().Event;

            var report = new BumperNonComplianceReport(_printProcessor, event_, sessions, _timingSettings.BumperReportFooterText);

            report.PrepareDocument();

            return report;
        }
    }
}
