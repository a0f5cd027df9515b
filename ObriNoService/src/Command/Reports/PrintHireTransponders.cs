/*
 * Prints a list of hire transponders. The command class ties the command name to its
 * implementation. The implementation loads the default promoter and every transponder with a
 * positive long number, then prepares the report for the base class to print or export. No
 * arguments are recorded for the transaction log.
 */
using System;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNoService.Contracts.Command.Reports;
using NHibernate;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using ObriNo.Reports.HireTransponders;

namespace ObriNoService.Command.Reports
{
	public class PrintHireTransponders : CommandBase<PrintHireTranspondersArgs, PrintHireTranspondersArgs.Response, PrintHireTranspondersImpl>
	{
		#region ICommand Members

		public override String Name => PrintHireTranspondersArgs.Command;

		#endregion ICommand Members
	}

	public class PrintHireTranspondersImpl : PrintReportCommandImplBase<PrintHireTranspondersArgs, PrintHireTranspondersArgs.Response>
	{
		private readonly IPrintProcessor _printProcessor;

		public PrintHireTranspondersImpl(IServiceLocator serviceLocator,
			IPrintProcessor printProcessor)
			: base(serviceLocator)
		{
			_printProcessor = printProcessor;
		}

		protected override string[] FormatTransactionLogArgs(PrintHireTranspondersArgs args)
		{
			return Array.Empty<string>();
		}

		protected override IReport CreateReport(PrintHireTranspondersArgs args, IReadOnlySession nhReadonlySession)
		{
			// Take(1) lets this query run even when more than one promoter is flagged default; the
			// query gives no order, so which one is picked is not defined.
			var defaultPromoter = nhReadonlySession.QueryOver<Promoter>()
				.Where(p => p.IsDefaultPromoter)
				.Take(1)
				.SingleOrDefault();
			if (defaultPromoter == null)
				throw new Exception("No default promoter");
			// Transponders whose long number is zero or negative are left out of the report.
			var transponders = nhReadonlySession.QueryOver<Transponder>().Where(t => t.LongNumber > 0).List();

			var report = new HireTranspondersReport(_printProcessor, defaultPromoter, transponders);
			report.PrepareDocument();
			return report;
		}
	}
}
