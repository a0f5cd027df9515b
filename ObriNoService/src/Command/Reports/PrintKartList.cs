/*
 * Prints the kart list. The implementation loads karts together with their class and transponder
 * log, leaving out archived karts unless the arguments ask for them. It requires a default
 * promoter and a default printer. It also builds a map from transponder long number to transponder
 * id, which the report receives along with the karts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command.Reports;
using NHibernate;
using NHibernate.Transform;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.TrackRecords;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command.Reports
{
	public class PrintKartList : CommandBase<PrintKartListArgs, PrintKartListArgs.Response, PrintKartListImpl>
	{
		#region ICommand Members

		public override String Name => PrintKartListArgs.Command;

		#endregion ICommand Members
	}

	public class PrintKartListImpl : PrintReportCommandImplBase<PrintKartListArgs, PrintKartListArgs.Response>
	{
		private readonly IPrintProcessor _printProcessor;

		public PrintKartListImpl(IServiceLocator serviceLocator,
			IPrintProcessor printProcessor)
			: base(serviceLocator)
		{
			_printProcessor = printProcessor;
		}

		protected override string[] FormatTransactionLogArgs(PrintKartListArgs args)
		{
			return Array.Empty<string>();
		}

		protected override IReport CreateReport(PrintKartListArgs args, IReadOnlySession nhReadonlySession)
		{
			// Both eager fetches are joins, so a kart with several transponder log rows comes back
			// once per row; the distinct-root transformer below collapses these back to one kart
			// each.
			IQueryOver<Kart, Kart> query = nhReadonlySession.QueryOver<Kart>().Fetch(x => x.Class).Eager
				.Fetch(k => k.TransponderLog).Eager;

			// ShowArchived returns every kart; otherwise the filter keeps only karts that are not
			// archived.
			var karts = (args.ShowArchived ? query : query.Where(k => !k.Archived))
				.TransformUsing(new DistinctRootEntityResultTransformer())
				.List();

			// This query has no Take(1), so it relies on at most one promoter being flagged
			// default.
			var defaultPromoter = nhReadonlySession.QueryOver<Promoter>()
				.Where(p => p.IsDefaultPromoter).SingleOrDefault();
			if (defaultPromoter == null)
				throw new Exception("No default promoter found");
			var printer = nhReadonlySession.QueryOver<Printer>()
				.Where(p => p.IsDefault)
				.Take(1)
				.SingleOrDefault();
			if (printer == null)
				throw new Exception("No default printer");

			// Grouping by long number first lets duplicate long numbers through without
			// ToDictionary failing. For example, transponders 7 and 9 that share long number 1234
			// map to 7 if 7 was listed first.
			var transpondersLookup =
				nhReadonlySession.QueryOver<Transponder>().Where(t => t.LongNumber > 0).List().ToLookup(x => x.LongNumber);
			Dictionary<int, int> transponders = transpondersLookup.ToDictionary(x => x.Key, x => x.First().Id);

			var report = new KartListReport(_printProcessor, defaultPromoter, karts, transponders);
			report.PrepareDocument();
			return report;
		}
	}
}
