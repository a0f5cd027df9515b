/*
 * Prints one merge's result and then records when it was printed. CreateReport requires the merge
 * to exist and loads the event into _event. It also requires a default printer, then builds the
 * report from a single tuple of the merge and its percentage-difference settings.
 * AfterReportPrinted stamps LastPrinted in its own transaction and then sends MergeUpdated using
 * _event, so it relies on CreateReport having run first on the same instance.
 */
using System;
using System.Data;
using System.Linq;

using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Extensions;
using ObriNo.Reports.MergeResult;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Notification;

using NHibernate;
using NHibernate.Criterion.Lambda;
using NHibernate.Linq;

using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintMergeResult : CommandBase<ObriNoService.Contracts.Command.Reports.PrintMergeResultArgs, ObriNoService.Contracts.Command.Reports.PrintMergeResultArgs.Response, PrintMergeResultImpl>
    {
        #region Overrides of CommandBase

        public override string Name => ObriNoService.Contracts.Command.Reports.PrintMergeResultArgs.Command;

        #endregion
    }

    public class PrintMergeResultImpl : PrintReportCommandImplBase<ObriNoService.Contracts.Command.Reports.PrintMergeResultArgs, ObriNoService.Contracts.Command.Reports.PrintMergeResultArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly IPrintProcessor _printProcessor;
        /// <summary>
        /// Set by CreateReport and read by AfterReportPrinted for the event id of the MergeUpdated
        /// message.
        /// </summary>
        private Event _event;
        public PrintMergeResultImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor, IMessenger messenger)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
            _messenger = messenger;
        }

        #region Overrides of PrintReportCommandImplBase<PrintMergeResultArgs,PrintMergeResultArgs.Response>

        protected override string[] FormatTransactionLogArgs(ObriNoService.Contracts.Command.Reports.PrintMergeResultArgs args)
        {
            // Only the merge id is logged, not the event id.
            return new[] { $"mid: {args.MergeId}" };
        }

        protected override IReport CreateReport(ObriNoService.Contracts.Command.Reports.PrintMergeResultArgs args, IReadOnlySession nhReadonlySession)
        {
            var merge = nhReadonlySession.Get<Merge>(args.MergeId);

            if (merge == null)
            {
                throw new Exception($"Merge {args.MergeId} not found");
            }

            // The event is loaded from args.EventId, not from the merge. It is kept in a field
            // because the message sent after printing needs its id.
            _event = nhReadonlySession.Get<Event>(args.EventId);

            var defaultPrinter = nhReadonlySession.QueryOver<Printer>()
                .Where(p => p.IsDefault)
                .Take(1)
                .SingleOrDefault();

            if (defaultPrinter == null)
            {
                throw new Exception("No default printer");
            }

            // The report takes a sequence of (merge, show percentage difference, cutoff) tuples;
            // here it holds exactly one.
            var report = new MergeResultReport(_printProcessor, _event, new[] { Tuple.Create(merge, args.ShowPercentageDiff, args.PercentageDiffCutoff)});
            
            report.PrepareDocument();
            return report;
        }

        protected override void AfterReportPrinted(ObriNoService.Contracts.Command.Reports.PrintMergeResultArgs args, ISession nhSession)
        {
            // The merge is reloaded through the writable session, because the one above came from
            // the read-only session. It is stamped with local time.
            using (var transaction = nhSession.BeginTransactionEx())
            {
                var mergeToUpdate = nhSession.Get<Merge>(args.MergeId);
                mergeToUpdate.LastPrinted = DateTime.Now;
                nhSession.Update(mergeToUpdate);
                transaction.Commit();
            }
            // The message is sent only after the commit; if the transaction throws, no message
            // goes out.
            _messenger.Send(new MergeUpdated { EventId = _event.Id, MergeId = args.MergeId});
        }
        #endregion
    }
}
