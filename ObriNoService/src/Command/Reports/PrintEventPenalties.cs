/*
 * Builds the penalties report for one event. The command class binds the args and response types
 * to the name from its args. The implementation logs the event id, loads the event by primary key,
 * throws when it does not exist, and returns a prepared report built from it.
 */
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.EventPenalties;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System;

namespace ObriNoService.Command.Reports
{
    public class PrintEventPenalties : CommandBase<
        PrintEventPenaltiesArgs,
        PrintEventPenaltiesArgs.Response,
        PrintEventPenaltiesImpl>
    {
        public override string Name => PrintEventPenaltiesArgs.Command;
    }

    public class PrintEventPenaltiesImpl : PrintReportCommandImplBase<
        PrintEventPenaltiesArgs, PrintEventPenaltiesArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintEventPenaltiesImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(
            PrintEventPenaltiesArgs args)
        {
            // An EventId of 42 is logged as "eid: 42".
            return new[] { $"eid: {args.EventId}" };
        }

        protected override IReport? CreateReport(
            PrintEventPenaltiesArgs args, IReadOnlySession nhReadonlySession)
        {
            // Get looks the event up by primary key and gives null when no row exists, which the
            // next check turns into an exception.
            var @event = nhReadonlySession.Get<Event>(args.EventId);
            if (@event is null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // The whole event entity is passed in; the report reads its penalties from it.
            var report = new EventPenaltiesReport(_printProcessor, @event);
            report.PrepareDocument();

            return report;
        }
    }
}
