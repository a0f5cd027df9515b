/*
 * Prints results for a set of sessions. CreateReport loads the sessions with their results and
 * each session's driver notifications, applies the class filter, checks for a default printer, and
 * prepares a ResultReport. It also records each loaded session's session and event ids in
 * _updatedSession. AfterReportPrinted then stamps LastPrinted on the requested sessions in one
 * transaction and sends a SessionPrinted message per recorded pair. CreateReport must therefore
 * run first on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Reports;
using ObriNo.Reports.Result;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintResultImpl : PrintReportCommandImplBase<
        PrintResultArgs,
        PrintResultArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        private readonly IPrintProcessor _printProcessor;
        /// <summary>
        /// Pairs of (session id, event id), filled by CreateReport and read by AfterReportPrinted;
        /// null before CreateReport.
        /// </summary>
        private List<Tuple<int, int>> _updatedSession;

        public PrintResultImpl(
            IServiceLocator serviceLocator,
            IPrintProcessor printProcessor,
            IMessenger messenger, 
            ILogger logger) : base(serviceLocator)
        {
            _printProcessor = printProcessor;
            _messenger = messenger;
            _logger = logger;
        }

        protected override string[] FormatTransactionLogArgs(PrintResultArgs args)
        {
            // Ids are joined with a bar, so SessionIds [3, 7] logs as "sids: 3|7".
            return new string[]
            {
                "sids: " + string.Join("|", args.SessionIds),
            };
        }

        protected override IReport CreateReport(PrintResultArgs args, IReadOnlySession nhReadonlySession)
        {
            var sessionIds = args.SessionIds;

            var nhSessions = nhReadonlySession.LoadSessionsWithResults(sessionIds);

            // Fetches the competitor chain in the same query, then groups notifications into lists
            // by session id; a session with none gets no dictionary entry.
            var notifications = nhReadonlySession.Query<SpecificDriverNotification>()
                .Fetch(n => n.RaceCompetitor)
                .ThenFetch(rc => rc.EventCompetitor)
                .ThenFetch(ec => ec.Competitor)
                .Where(n => sessionIds.Contains(n.Session.Id))
                .ToLookup(x => x.Session.Id)
                .ToDictionary(n => n.Key, n => n.ToList());

            // Recorded before the printer check, so it is set even when that check throws.
            _updatedSession = nhSessions.Select(s => Tuple.Create(s.Id, s.Event.Id)).ToList();

            // if there's no default printer then abort
            if (nhReadonlySession.QueryOver<Printer>().Where(p => p.IsDefault).Take(1).SingleOrDefault() == null)
            {
                throw new Exception("No default printer");
            }

            // For each session the first tuple item of the filtered result is kept, with that
            // session's notifications or an empty sequence. A null ClassFilter means no class
            // filter; two entries with the same RaceClassId make ToDictionary throw.
            var pairs = nhSessions
                .Select(s => new
                {
                    s = s,
                    res = s.GetFilteredResult(
                        false,
                        args.IgnoreAdjustments,
                        s.ConfirmedResults,
                        (args.ClassFilter ?? new ClassFilterInfo[0]).ToDictionary(x => x.RaceClassId, x => x.SubClasses)).Item1,
                    not = notifications.TryGetValue(s.Id, out var nots) ? nots : Enumerable.Empty<SpecificDriverNotification>(),
                })
                .ToDictionary(s => s.s, s => Tuple.Create(s.res, s.not));

            var report = new ResultReport(_printProcessor, pairs,
                args.IgnoreAdjustments,
                args.IncludeLaptimes,
                args.SeparateResultByClass, _logger);

            report.PrepareDocument();
            return report;
        }

        protected override void AfterReportPrinted(PrintResultArgs args, ISession nhSession)
        {
            // One local timestamp is shared by every stamped session and every message.
            var now = DateTime.Now;

            // update last_printed timestamp
            using (var txn = nhSession.BeginTransactionEx())
            {
                foreach (var sessionId in args.SessionIds)
                {
                    // Get returns null for an id that no longer exists, so a missing session is
                    // skipped and the remaining sessions are still stamped.
                    var session = nhSession.Get<Session>(sessionId);
                    if (session == null)
                    {
                        continue;
                    }
                    session.LastPrinted = now;
                    nhSession.Update(session);
                }

                txn.Commit();
            }

            // Messages follow _updatedSession, not args.SessionIds, and go out only after the
            // commit.
            foreach (var s in _updatedSession)
            {
                _messenger.Send(new SessionPrinted
                {
                    SessionId = s.Item1,
                    EventId = s.Item2,
                    LastPrinted = now,
                });
            }
        }
    }
}
