/*
 * Builds the competitor result report for a print command. It loads the event and the requested
 * sessions through the read-only session and orders the sessions by scheduled start, then by
 * number. It passes them with the print options to CompetitorResultReport and returns the report
 * once its document is prepared. It also supplies the session id text recorded in the transaction
 * log.
 */
using System.Linq;

using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Extensions;
using ObriNo.Reports.CompetitorResult;
using ObriNo.Reports.Result;
using ObriNoService.Contracts.Command.Reports;

using NHibernate.Criterion.Lambda;
using NHibernate.Linq;

using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    /// <summary>
    /// Prints competitor results for the chosen sessions.
    /// </summary>
    public class PrintCompetitorResultImpl : PrintReportCommandImplBase<Contracts.Command.Reports.PrintCompetitorResultArgs, Contracts.Command.Reports.PrintCompetitorResultArgs.Response>
    {
        /// <summary>
        /// Passed to the report, which is built with it.
        /// </summary>
        private readonly IPrintProcessor _printProcessor;

        public PrintCompetitorResultImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        #region Overrides of PrintReportCommandImplBase<PrintCompetitorResultArgs,PrintCompetitorResultArgs.Response>

        /// <summary>
        /// The competitors' results in the event's sessions asked for, in the order the sessions
        /// ran; the competitors are picked by event competitor or race competitor id.
        /// </summary>
        protected override IReport CreateReport(Contracts.Command.Reports.PrintCompetitorResultArgs args, IReadOnlySession nhReadonlySession)
        {
            var evt = nhReadonlySession.Get<Event>(args.EventId);
            // The first ToList runs the id filter as a query; the ordering then runs in memory on
            // the loaded list. Sessions with the same start time are ordered by Number. Requested
            // ids that match no session are simply absent from the list.
            var sessions = nhReadonlySession.Query<Session>()
                .Where(s => args.SessionIds.Contains(s.Id))
                .ToList()
                .OrderBy(s => s.ScheduledStartTime)
                .ThenBy(s => s.Number)
                .ToList();

            // HideSectorTimes, SortOrder and the two competitor id lists go straight to the
            // report, which does the filtering and sorting.
            var report = new CompetitorResultReport(_printProcessor, evt, sessions, args.HideSectorTimes, args.SortOrder,
                args.EventCompetitorIds, args.RaceCompetitorIds);
            // The document is prepared before returning, so the caller gets a report that is ready
            // to print.
            report.PrepareDocument();

            return report;
        }

        protected override string[] FormatTransactionLogArgs(Contracts.Command.Reports.PrintCompetitorResultArgs args)
        {
            // Ids are joined with "|", e.g. "sids: 1|2".
            return new[] { "sids: " + string.Join("|", args.SessionIds) };
        }

        #endregion
    }
}
