/*
 * Prints the trophy list for one event. The event and a default printer must both exist, otherwise
 * an exception is thrown. Each entry of the requested trophy map names a championship and a trophy
 * count. Each one becomes a tuple of that championship's race class, the count, a fixed true flag
 * and the best-lap-trophies flag. The event and the tuples go to the report, which is prepared and
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Trophies;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command.Reports
{
    public class PrintTrophyReport : CommandBase<PrintTrophyReportArgs, PrintTrophyReportArgs.Response, PrintTrophyReportImpl>
    {
        public override string Name => PrintTrophyReportArgs.Command;
    }

    public class PrintTrophyReportImpl : PrintReportCommandImplBase<PrintTrophyReportArgs, PrintTrophyReportArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintTrophyReportImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        protected override string[] FormatTransactionLogArgs(PrintTrophyReportArgs args)
        {
            return new string[]
            {
                $"eid: {args.EventId}"
            };
        }

        protected override IReport CreateReport(PrintTrophyReportArgs args, IReadOnlySession nhReadonlySession)
        {
            var event_ = ((INhSession)nhReadonlySession).Get<Event>(args.EventId);
            if (event_ == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // Takes the first printer flagged IsDefault. Take(1) stops SingleOrDefault from
            // throwing when more than one printer is flagged.
            var printer = ((INhSession)nhReadonlySession).QueryOver<Printer>()
                .Where(p => p.IsDefault)
                .Take(1)
                .SingleOrDefault();

            if (printer == null)
            {
                throw new Exception("No default printer");
            }

            // Each tuple holds the race class, the trophy count, a flag and the best-lap flag, and
            // the report reads the tuples in this order.
            var trophyClassMapList = new List<Tuple<RaceClass, int, bool, bool>>();
            // Looks up each championship by id, one Get per map entry, and drops entries whose id
            // matches nothing. For example, a map of {champ 9: 3 trophies, champ 99: 2} where 99
            // does not exist yields one tuple (class of champ 9, 3, true, BestLapTrophies). Two
            // entries for championships sharing a class give two tuples for that class.
            trophyClassMapList.AddRange(
                args.TrophyClassMap
                    .Select(x => new
                    {
                        champ = ((INhSession)nhReadonlySession).Get<Championship>(x.ChampionshipId),
                        x.Trophies
                    })
                    .Where(x => x.champ != null)
                    .Select(x => Tuple.Create(x.champ.RaceClass, x.Trophies, true, args.BestLapTrophies)));


            var report = new TrophyReport(_printProcessor, event_, trophyClassMapList);

            report.PrepareDocument();

            return report;
        }
    }
}
