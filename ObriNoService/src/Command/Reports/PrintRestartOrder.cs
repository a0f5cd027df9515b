/*
 * Prints the restart order for the session that the timing engine is currently running. The
 * requested id must match that session, or the command throws. If the latest result has any
 * competitor with a nonzero race time, the grid is built from that result ordered by position;
 * otherwise it comes from the session's own grid. The format then chooses between the list report
 * and the full-page report.
 */
using System;
using ObriNoService.Contracts.Command.Reports;
using NHibernate;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Model;
using ObriNo.Core.Enums;
using ObriNo.Reports;
using ObriNo.Reports.Grid;
using ObriNo.Reports.Extensions;
using ObriNo.Reports.Model;
using System.Linq;

namespace ObriNoService.Command.Reports
{
	public class PrintRestartOrder : CommandBase<PrintRestartOrderArgs, PrintRestartOrderArgs.Response, PrintRestartOrderImpl>
	{
		#region ICommand Members

		public override String Name => PrintRestartOrderArgs.Command;

		#endregion ICommand Members
	}

	public class PrintRestartOrderImpl : PrintReportCommandImplBase<PrintRestartOrderArgs, PrintRestartOrderArgs.Response>
	{
		private readonly IPrintProcessor _printProcessor;
		private readonly ITimingEngine _timingEngine;

		public PrintRestartOrderImpl(IServiceLocator serviceLocator, ITimingEngine timingEngine, IPrintProcessor printProcessor) : base(serviceLocator)
		{
			_timingEngine = timingEngine;
			_printProcessor = printProcessor;
		}

		protected override string[] FormatTransactionLogArgs(PrintRestartOrderArgs args)
		{
			// The session id is the only value recorded for the transaction log.
			return new string[] { $"sid: {args.SessionId}" };
		}

		protected override IReport CreateReport(PrintRestartOrderArgs args, IReadOnlySession nhReadonlySession)
		{
			var sess = _timingEngine.Race;
			if (sess == null || sess.Id!=args.SessionId)
			{
				throw new Exception($"Session {args.SessionId} is not the current session");
			}

			ReportBase report;

			var evt = sess.Event;
			var latestResult = _timingEngine.LatestResult;

			// hasData is false when there is no latest result or when every race time is zero. For
			// example, three competitors all on TimeStamp.Zero fall back to the session grid.
			var hasData = latestResult.HasValue && !latestResult.Value.Result.All(ci => ci.RaceTime == TimeStamp.Zero);
			// Each competitor's position is cast to short to serve as its grid slot, and the
			// event's number display mode controls how numbers are shown.
			var grid = hasData ? latestResult.Value.ToSessionGridV2(ci => (short)ci.Position, evt.NumberDisplayMode) : sess.ToSessionGridV2();
			if (args.Format == GridReportFormat.GridList)
			{
				report = new SessionGridListReport(_printProcessor, evt, new[] { grid });
			}
			else
			{
				// Any format other than List gets the full page report, drawn graphically only for
				// the GridFullInverse format.
				report = new FullPageGridReport(_printProcessor, evt, new[] { grid }, args.Format == GridReportFormat.GridFullInverse);
			}

			report.PrepareDocument();
			return report;
		}
	}
}
