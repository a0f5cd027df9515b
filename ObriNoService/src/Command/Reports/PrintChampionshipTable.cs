/*
 * Prints a championship table for one championship, either as a summary or as a per-round detail
 * report. It loads the table for the given championship id and fails if none exists. The promoter
 * comes from the most recent dated event among the table's scores, or from the default promoter
 * when no score has an event. The choice between the summary and detail report depends on the
 * request flag and the championship's round layout. The report is prepared before it is returned.
 */
using System;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.ChampTable;
using ObriNoService.Contracts.Command.Reports;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command.Reports
{
    public class PrintChampionshipTable : CommandBase<PrintChampionshipTableArgs, PrintChampionshipTableArgs.Response, PrintChampionshipTableImpl>
    {
        public override string Name => PrintChampionshipTableArgs.Command;
    }

    public class PrintChampionshipTableImpl : PrintReportCommandImplBase<PrintChampionshipTableArgs, PrintChampionshipTableArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintChampionshipTableImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(PrintChampionshipTableArgs args)
        {
            return new string[]
            {
                $"cid: {args.ChampionshipId}"
            };
        }

        /// <summary>
        /// Every failure surfaces as a plain Exception whose message names the missing item.
        /// </summary>
        protected override IReport CreateReport(PrintChampionshipTableArgs args, IReadOnlySession nhReadonlySession)
        {
            // If several tables exist for the championship, the first one the list returns is
            // used.
            var table = ((INhSession)nhReadonlySession).QueryOver<ChampionshipTable>()
                .Where(c => c.Championship.Id == args.ChampionshipId)
                .List().FirstOrDefault();

            if (table == null)
            {
                throw new Exception($"No championship table found for championship {args.ChampionshipId}");
            }

            // Flattens the nested scores, drops those without an event, and keeps the distinct
            // event with the latest Date.
            var event_ = table.Scores
                .SelectMany(x => x.Scores)
                .Where(x => x.Event != null)
                .Select(s => s.Event)
                .Distinct()
                .OrderByDescending(x => x.Date)
                .FirstOrDefault();
            // An empty table, or one whose scores have no event, gives a null event_, so the
            // promoter flagged IsDefaultPromoter is looked up instead.
            var promoter = event_?.Promoter ?? ((INhSession)nhReadonlySession).Query<Promoter>().Where(p => p.IsDefaultPromoter).FirstOrDefault();

            if (promoter == null)
            {
                throw new Exception("No default promoter found");
            }

                // Uses the summary report when a summary is requested, when round scores are
                // combined, or when a round holds exactly one race. For example, 1 heat, 0
                // pre-finals and 0 finals sums to 1 and gives the summary. With 2 heats, 0
                // pre-finals and 1 final the sum is 3, so the detail report is used unless one of
                // the flags is set.
                var report = args.PrintSummary || table.Championship.CombineRoundScores || table.Championship.HeatsPerRound + table.Championship.PreFinalsPerRound + table.Championship.FinalsPerRound == 1 ? new ChampTableSummaryReport(_printProcessor, promoter, new[] { table }, args.PrintSummary) : (ReportBase)new ChampTableDetailReport(_printProcessor, promoter, new[] { table });
                report.PrepareDocument();

                return report;
        }
    }
}
