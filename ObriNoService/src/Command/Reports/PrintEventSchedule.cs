/*
 * Builds the schedule report for one event. The command class binds the args and response types to
 * the name from its args. The implementation logs the event id and loads the event by key. It
 * throws if there is no such event or no printer marked default, then builds the report from the
 * event and prepares it before returning it.
 */
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.EventSchedule;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System;

namespace ObriNoService.Command.Reports
{
    public class PrintEventSchedule : CommandBase<
        PrintEventScheduleArgs,
        PrintEventScheduleArgs.Response,
        PrintEventScheduleImpl>
    {
        public override string Name => PrintEventScheduleArgs.Command;
    }

    public class PrintEventScheduleImpl : PrintReportCommandImplBase<
        PrintEventScheduleArgs, PrintEventScheduleArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintEventScheduleImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(
            PrintEventScheduleArgs args)
        {
            // Uses the same "eid: <id>" log format as the penalties command, so both can be found
            // by event id.
            return new[] { $"eid: {args.EventId}" };
        }

        protected override IReport? CreateReport(
            PrintEventScheduleArgs args, IReadOnlySession nhReadonlySession)
        {
            // A missing event stops the command before the printer lookup runs.
            var @event = nhReadonlySession.Get<Event>(args.EventId);
            if (@event is null)
            {
                throw new Exception($"Event {args.EventId} not found");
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

            // Only the event goes to the report; the schedule content is derived from it there.
            var report = new EventScheduleReport(_printProcessor, @event);
            report.PrepareDocument();

            return report;
        }
    }
}
