/*
 * Builds the grid calculation report for a chosen set of sessions. It loads and orders the
 * sessions, converts them to grid data, and prepares the document, so that the base class's
 * Execute only has to print or export it. The command fails when no printer is flagged as default.
 * When none of the given ids match a session, it returns null, and Execute turns that into an
 * empty success response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command.Reports;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Grid;
using ObriNo.Reports.Extensions;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using NHibernate;

namespace ObriNoService.Command.Reports
{
	public class PrintGridCalculationImpl : PrintReportCommandImplBase<PrintGridCalculationArgs, PrintGridCalculationArgs.Response>
	{
		private readonly IPrintProcessor _printProcessor;

		public PrintGridCalculationImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
			: base(serviceLocator)
		{
			_printProcessor = printProcessor;
		}

		protected override string[] FormatTransactionLogArgs(PrintGridCalculationArgs args) => new[] { "sids: " + string.Join("|", args.SessionIds) };

		protected override IReport CreateReport(PrintGridCalculationArgs args, IReadOnlySession nhReadonlySession)
		{
			// Take(1) means several printers flagged default still give a single row instead of a
			// multi-row result.
			var printer = nhReadonlySession.QueryOver<Printer>()
				.Where(p => p.IsDefault)
				.Take(1)
				.SingleOrDefault();
			if (printer == null)
				throw new Exception("No default printer");
			// The sort runs in memory after List(). Sessions order first by the alphabetically
			// lowest race class code among their groups, then by scheduled start, then by number.
			// For example, a session with classes B and A gets the key "A" and comes before a
			// session whose only class is C.
			var sessions = nhReadonlySession.QueryOver<Session>()
				.WhereRestrictionOn(s => s.Id).IsIn(args.SessionIds)
				.List()
				.OrderBy(s => s.Groups.Select(g => g.RaceClass.Code).OrderBy(x => x).FirstOrDefault())
				.ThenBy(s => s.ScheduledStartTime)
				.ThenBy(s => s.Number)
				.ToList();
			ReportBase report = null;
			if (sessions.Any())
			{
				// The event shown on the report is taken from the first session after sorting.
				var evt = sessions.First().Event;
				report = new SessionGridCalculationReport(_printProcessor, evt, sessions.ToSessionGridV2());
				report.PrepareDocument();
			}
			return report;
		}
	}
}
