/*
 * Lifts a competitor's exclusion from a meeting and reissues results for the affected sessions
 * that the caller selects. Inside one transaction, Execute resolves the event and competitor and
 * maps the requested printer options to stored printers. It then walks the sessions returned by
 * RemoveExclusionFromMeeting, and each one listed for reissue is recalculated and has its result
 * report printed. A ConfirmedResultChanged message for each reissued session is sent only after
 * the commit.
 */
using ObriNoService.Contracts.Notification;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Reports;
using ObriNo.Reports.Result;
using ObriNoService.Contracts.Command;
using RaceManagement.Core;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class CancelExclusionFromMeeting : CommandBase<CancelExclusionFromMeetingArgs, CancelExclusionFromMeetingArgs.Response, CancelExclusionFromMeetingImpl>
    {
        public override string Name => CancelExclusionFromMeetingArgs.Command;
    }

    public class CancelExclusionFromMeetingImpl : CommandImplBase<CancelExclusionFromMeetingArgs, CancelExclusionFromMeetingArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IPrintProcessor _printProcessor;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;

        public CancelExclusionFromMeetingImpl(ISession nhSession, IPrintProcessor printProcessor,
            IMessenger messenger, ILogger logger)
        {
            _nhSession = nhSession;
            _printProcessor = printProcessor;
            _messenger = messenger;
            _logger = logger;
        }

        public override CancelExclusionFromMeetingArgs.Response Execute(CancelExclusionFromMeetingArgs args)
        {
            // Holds the session id and whether its champ round is positive, kept so messages can
            // be sent once the transaction is committed.
            var results = new List<Tuple<int, bool>>();
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var currentEvent = _nhSession.Get<Event>(args.EventId);
                if (currentEvent == null)
                    throw new Exception($"Event {args.EventId} not found");

                var eventCompetitor =
                    currentEvent.EventCompetitors.FirstOrDefault(x => x.Id == args.EventCompetitorId);
                if (eventCompetitor == null)
                    throw new Exception($"EventCompetitor {args.EventCompetitorId} not found");

                var printers = _nhSession.QueryOver<Printer>().List();
                // Drops options with no copies. A blank printer name picks the printer marked as
                // default, and any other name must equal a printer's FriendlyName. Options that
                // match no printer are skipped without error. For example, options {blank ×2,
                // "Office" ×0, "Lab" ×1} with no "Lab" printer yield only the default printer with
                // 2 copies.
                var printerInfos = args.PrinterOptions.Where(x => x.NumberOfCopies > 0)
                    .Select(x => Tuple.Create(x, printers.FirstOrDefault(p => string.IsNullOrWhiteSpace(x.PrinterName) ? p.IsDefault : p.FriendlyName == x.PrinterName)))
                    .Where(x => x.Item2 != null)
                    .Select(x => new PrinterInfo
                    {
                        Printer = x.Item2,
                        NumberOfCopies = x.Item1.NumberOfCopies
                    })
                    .ToArray();

                // Sessions that are not listed in SessionIdsToReissue are still part of this loop
                // but are not recalculated or printed here.
                foreach (var ses in currentEvent.RemoveExclusionFromMeeting(eventCompetitor))
                {
                    ResultReport report = null;
                    try
                    {
                        if (args.SessionIdsToReissue.Contains(ses.Id))
                        {
                            // The result is marked amended only when it had already been
                            // confirmed, and the same condition is passed to the recalculation.
                            ses.ResultAmended = ses.Status == RaceStatus.ResultConfirmed;
                            ses.RecalculateResult(ses.Status == RaceStatus.ResultConfirmed);
                            results.Add(Tuple.Create(ses.Id, ses.ChampRound.HasValue && ses.ChampRound.Value > 0));

                            // Driver-specific notifications for the session go into the printed
                            // report along with its confirmed results.
                            var notifications =
                                _nhSession.QueryOver<SpecificDriverNotification>()
                                    .Where(n => n.Session.Id == ses.Id)
                                    .List()
                                    .AsEnumerable();

                            report = new ResultReport(_printProcessor,
                                new Dictionary<Session, Tuple<IEnumerable<ConfirmedResult>, IEnumerable<SpecificDriverNotification>>>()
                                {
                                    {ses, Tuple.Create(ses.ConfirmedResults.AsEnumerable(), notifications)}
                                },
                                false, false, logger: _logger);
                            // special case -- we force printing here as we know we have to
                            report.PrepareDocument();
                            // Printing runs inside the transaction, so a print failure leaves the
                            // loop before the commit is reached.
                            report.Print(printerInfos);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure after the report was built is wrapped with the report's type
                        // name; earlier failures are rethrown unchanged.
                        if (report != null)
                            throw new Exception("Error printing report " + report.GetType().Name, e);
                        throw;
                    }
                }

                tx.Commit();
            }

            // after calculate - disperse changes
            results.ForEach(sid =>
            {
                // Sent after the commit, one message for each reissued session, carrying the
                // champ-round flag captured during recalculation.
                _messenger.Send(new ConfirmedResultChanged
                {
                    EventId = args.EventId,
                    SessionId = sid.Item1,
                    IsChampRound = sid.Item2
                });
            });

            return Success(new CancelExclusionFromMeetingArgs.Response());
        }

        /// <summary>
        /// Disposes the session owned by this command before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
