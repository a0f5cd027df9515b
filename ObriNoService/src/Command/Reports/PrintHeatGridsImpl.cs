/*
 * Builds a grid summary report for the heat sessions of one event. Grids come from the caller's
 * SessionGrids when given, converted using the event's track and competitor type. Otherwise they
 * come from the event's heat sessions, filtered by group and status and ordered by number. The
 * promoter's default grid format chooses between the summary and list layouts, and the document is
 * prepared before the report is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Extensions;
using ObriNo.Reports.GridSummary;
using ObriNo.Reports.Model;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;

using NHibernate;
using NHibernate.Criterion.Lambda;
using NHibernate.Linq;

using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintHeatGridsImpl : PrintReportCommandImplBase<Contracts.Command.Reports.PrintHeatGridsArgs, Contracts.Command.Reports.PrintHeatGridsArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintHeatGridsImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        #region Overrides of PrintReportCommandImplBase<PrintHeatGridsArgs,PrintHeatGridsArgs.Response>

        protected override string[] FormatTransactionLogArgs(Contracts.Command.Reports.PrintHeatGridsArgs args)
        {
            // Only the event id is logged, even when explicit session grids are supplied.
            return new[] { $"eid: {args.EventId}" };
        }

        protected override IReport CreateReport(Contracts.Command.Reports.PrintHeatGridsArgs args, IReadOnlySession nhReadonlySession)
        {
            // This is a precondition only: with no default printer, nothing else is loaded.
            var defaultPrinter = nhReadonlySession.QueryOver<Printer>()
                .Where(p => p.IsDefault)
                .Take(1)
                .SingleOrDefault();
            
            if (defaultPrinter == null)
            {
                throw new Exception("No default printer");
            }

            // The event must exist, because its track, competitor type and promoter are read
            // below.
            var evt = nhReadonlySession.Get<Event>(args.EventId);
            if (evt == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            var gridList = new List<SessionGrid>();
            // Caller-supplied grids take precedence, and the database heats are then ignored
            // entirely. An empty but non-null list gives an empty report instead of falling back
            // to the heats.
            if (args.SessionGrids != null)
            {
                gridList = args.SessionGrids
                    .Select(x => x.CreateNewRaceInfo(nhReadonlySession))
                    .ToList()
                    .ToSessionGridV2(evt.Track, evt.CompetitorType)
                    .ToList();
            }
            else
            {
                // This selects every heat session of the event regardless of status; the status
                // and group filtering happens in memory below.
                var sessions = nhReadonlySession.Query<Session>().Where(s => s.Event.Id == args.EventId && s.SessionType.Id == SessionTypeEnum.Heat).ToList();
                if (sessions.Any())
                {
                    // A null GroupId matches every group session; otherwise a session is kept if
                    // any of its groups has that id. Without PrintAllHeats only NotStarted sessions
                    // are printed.
                    gridList = sessions.Where(s => (!args.GroupId.HasValue || s.Groups.Any(g => (args.GroupId.Value == g.Id))) && (args.PrintAllHeats || s.Status == RaceStatus.NotStarted))
                        .OrderBy(s => s.Number)
                        .ToSessionGridV2()
                        .ToList();
                }
            }

            // A report is built even when gridList is empty, so this method never returns null
            // once the checks above pass.
            ReportBase report = null;

            // The promoter's default format picks the layout: GridFull gives the summary report,
            // any other value gives the list report.
            if (evt.Promoter.DefaultGridReportFormat == GridReportFormat.GridFull)
            { 
                // PrintPagePerClass is passed unchanged to whichever layout is chosen.
                report = new GridSummaryReport(_printProcessor, gridList, evt, args.PrintPagePerClass);
            }
            else
            {
                report = new GridSummaryListReport(_printProcessor, gridList, evt, args.PrintPagePerClass);
            }

            report.PrepareDocument();
            return report;
        }

        #endregion
    }
}
