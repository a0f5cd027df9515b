/*
 * Prints track records for the selected tracks, loading each track with its records in one query.
 * It requires a default promoter and a default printer before the report is built and prepared for
 * the base class to print or export. No arguments are recorded for the transaction log.
 */
using System;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.TrackRecords;
using ObriNo.Core.Enums;
using NHibernate.Transform;
using NHibernate;

namespace ObriNoService.Command.Reports
{
	public class PrintTrackRecords : CommandBase<PrintTrackRecordsArgs, PrintTrackRecordsArgs.Response, PrintTrackRecordsImpl>
	{
		#region ICommand Members

		public override String Name => PrintTrackRecordsArgs.Command;
		#endregion ICommand Members
	}

	public class PrintTrackRecordsImpl : PrintReportCommandImplBase<PrintTrackRecordsArgs, PrintTrackRecordsArgs.Response>
	{
		private readonly IPrintProcessor _printProcessor;

		public PrintTrackRecordsImpl(IServiceLocator serviceLocator,
			IPrintProcessor printProcessor)
			: base(serviceLocator)
		{
			_printProcessor = printProcessor;
		}

		protected override string[] FormatTransactionLogArgs(PrintTrackRecordsArgs args)
		{
			return Array.Empty<String>();
		}

		protected override IReport CreateReport(PrintTrackRecordsArgs args, IReadOnlySession nhReadonlySession)
		{
			// An id list that matches no tracks gives an empty list, and the report is still
			// built.
			var tracks = nhReadonlySession.QueryOver<Track>()
				.WhereRestrictionOn(t => t.Id).IsIn(args.TrackIds)
				.Fetch(t => t.TrackRecords).Eager
				.TransformUsing(new DistinctRootEntityResultTransformer())
				.List();
			var defaultPromoter = nhReadonlySession.QueryOver<Promoter>()
				.Where(p => p.IsDefaultPromoter).SingleOrDefault();
			if (defaultPromoter == null)
				throw new Exception("No default promoter found");
			// Take(1) tolerates several printers flagged default; the command only needs to know
			// that one exists.
			var printer = nhReadonlySession.QueryOver<Printer>()
				.Where(p => p.IsDefault)
				.Take(1)
				.SingleOrDefault();
			if (printer == null)
				throw new Exception("No default printer");

			var report = new TrackRecordsReport(_printProcessor, defaultPromoter, tracks);
			report.PrepareDocument();
			return report;
		}
	}
}
