using System.Linq;

using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Extensions;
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
    /// Only the transaction log arguments are overridden here.
    /// </summary>
    public class PrintCompetitorResultImpl : PrintReportCommandImplBase<Contracts.Command.Reports.PrintCompetitorResultArgs, Contracts.Command.Reports.PrintCompetitorResultArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintCompetitorResultImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor)
            : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        #region Overrides of PrintReportCommandImplBase<PrintCompetitorResultArgs,PrintCompetitorResultArgs.Response>

        protected override string[] FormatTransactionLogArgs(Contracts.Command.Reports.PrintCompetitorResultArgs args)
        {
            // Ids are joined with "|", e.g. "sids: 1|2".
            return new[] { "sids: " + string.Join("|", args.SessionIds) };
        }

        #endregion
    }
}
