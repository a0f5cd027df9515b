/*
 * Builds a printable report of circuit safety checks, optionally limited to a range of days.
 * PrintCircuitSafetyChecks binds the command's args, response and implementation types to the name
 * taken from its args. PrintCircuitSafetyChecksImpl fills two hooks of PrintReportCommandImplBase:
 * it logs no arguments, and CreateReport reads through the read-only session. CreateReport loads
 * the matching checks newest first and requires a default promoter and a default printer, throwing
 * if either is absent. It then hands the promoter and the checks to the report and prepares it
 * before returning it.
 */
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.TrackRecords;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using System;
using System.Linq;

namespace ObriNoService.Command.Reports
{
    public class PrintCircuitSafetyChecks : CommandBase<
        PrintCircuitSafetyChecksArgs,
        PrintCircuitSafetyChecksArgs.Response,
        PrintCircuitSafetyChecksImpl>
    {
        public override string Name => PrintCircuitSafetyChecksArgs.Command;
    }

    public class PrintCircuitSafetyChecksImpl : PrintReportCommandImplBase<
        PrintCircuitSafetyChecksArgs, PrintCircuitSafetyChecksArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintCircuitSafetyChecksImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(
            PrintCircuitSafetyChecksArgs args)
        {
            // The empty array means the date filters never appear in the transaction log for this
            // command.
            return Array.Empty<string>();
        }

        protected override IReport? CreateReport(
            PrintCircuitSafetyChecksArgs args, IReadOnlySession nhReadonlySession)
        {
            var checksQueryable = nhReadonlySession.Query<CircuitSafetyCheck>();
            if (args.FromDate.HasValue)
            {
                // Both bounds are cut to midnight; the ToDate bound takes in the whole of that day.
                checksQueryable = checksQueryable.Where(c => c.WhenChecked >= args.FromDate.Value.Date);
            }
            if (args.ToDate.HasValue)
            {
                // Any time on day D becomes midnight at the start of D+1, and the strict less-than
                // below keeps every check made on D.
                var toDateExclusive = args.ToDate.Value.Date.AddDays(1);
                checksQueryable = checksQueryable.Where(c => c.WhenChecked < toDateExclusive);
            }

            // The checks are loaded into a list here, newest first, so the report receives
            // finished data rather than a query.
            var data = checksQueryable.OrderByDescending(c => c.WhenChecked).ToList();

            // This lookup has no Take(1), unlike the printer query below, so more than one default
            // promoter makes the query fail instead of picking one.
            var promoter =
                nhReadonlySession
                    .QueryOver<Promoter>()
                    .Where(p => p.IsDefaultPromoter)
                    .SingleOrDefault();
            if (promoter is null)
            {
                throw new Exception("No default promoter found");
            }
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

            var report = new CircuitSafetyChecksReport(
                _printProcessor,
                promoter,
                data);
            // The document is prepared before the report is returned to the base class.
            report.PrepareDocument();

            return report;
        }
    }
}
