/*
 * Prints the competitor list of one event, filtered by class and by the novice, member,
 * unmatched-transponder and hire-transponder flags. It loads the event, which must exist, and the
 * classes whose ids were requested. It also loads the ids of every stored transponder. All of this
 * goes to the report, which is prepared and returned.
 */
using System;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Competitors;
using ObriNoService.Contracts.Command.Reports;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintCompetitorList : CommandBase<PrintCompetitorListArgs, PrintCompetitorListArgs.Response, PrintCompetitorListImpl>
    {
        public override string Name => PrintCompetitorListArgs.Command;
    }

    public class PrintCompetitorListImpl : PrintReportCommandImplBase<PrintCompetitorListArgs, PrintCompetitorListArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintCompetitorListImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        /// <summary>
        /// For event 12 and classes 3 and 5 this yields "eid: 12" and "clsIds: 3|5".
        /// </summary>
        protected override string[] FormatTransactionLogArgs(PrintCompetitorListArgs args)
        {
            return new string[]
            {
                $"eid: {args.EventId}",
                $"clsIds: {string.Join("|", args.Classes)}"
            };
        }

        protected override IReport CreateReport(PrintCompetitorListArgs args, IReadOnlySession nhReadonlySession)
        {
            var evt = ((INhSession)nhReadonlySession).Get<Event>(args.EventId);
            if (evt == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            // Requested class ids that match no stored class are simply absent from the array. No
            // error is raised.
            var classes = ((INhSession)nhReadonlySession).QueryOver<RaceClass>()
                .WhereRestrictionOn(x => x.Id)
                .IsIn(args.Classes)
                .List().ToArray();

            // Loads every Transponder row and keeps only the ids. These are the ids the report
            // receives as hire transponders, next to the HireTranspondersOnly flag.
            var hireTranspondersIds = ((INhSession)nhReadonlySession).QueryOver<Transponder>().List().Select(t => t.Id).ToList();

            var report = new CompetitorListReport(_printProcessor, 
                evt, 
                args.NovicesOnly, 
                args.UnmatchedTranspondersOnly, 
                args.MembersOnly, 
                args.HireTranspondersOnly,
                classes,
                hireTranspondersIds);

            report.PrepareDocument();

            return report;
        }
    }
}
