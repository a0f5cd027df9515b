/*
 * Defines the command entry points for several reports and implements grid printing. Each command
 * class only supplies its contract name and names its implementation type. PrintGridImpl loads the
 * requested sessions, orders them and drops any without active competitors. For every session
 * whose grid hash differs from the stored one, it raises the grid version by one, then builds a
 * list or full-page grid report. The changed sessions are kept on the instance by CreateReport and
 * written back by AfterReportPrinted, so both must run on the same instance in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Extensions;

using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    /// <summary>
    /// Only Name is overridden, taken from the contract's Command constant; the third type argument
    /// selects PrintCompetitorResultImpl to do the work.
    /// </summary>
    public class PrintCompetitorResult : CommandBase<Contracts.Command.Reports.PrintCompetitorResultArgs, Contracts.Command.Reports.PrintCompetitorResultArgs.Response, PrintCompetitorResultImpl>
    {
        #region Overrides of CommandBase

        public override string Name => Contracts.Command.Reports.PrintCompetitorResultArgs.Command;

        #endregion
    }


    public class PrintGrid : CommandBase<Contracts.Command.Reports.PrintGridArgs, Contracts.Command.Reports.PrintGridArgs.Response, PrintGridImpl>
    {
        #region Overrides of CommandBase

        public override string Name => Contracts.Command.Reports.PrintGridArgs.Command;

        #endregion
    }

    public class PrintGridImpl : PrintReportCommandImplBase<Contracts.Command.Reports.PrintGridArgs, Contracts.Command.Reports.PrintGridArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        /// <summary>
        /// Sessions whose grid changed while CreateReport ran; they hold the new hash and version
        /// until AfterReportPrinted copies them to the database.
        /// </summary>
        private readonly List<RaceManagement.Core.Model.Session> _sessionsToUpdate;

        public PrintGridImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor) : base(serviceLocator)
        {
            _printProcessor = printProcessor;

            _sessionsToUpdate = new List<RaceManagement.Core.Model.Session>();
        }

        #region Overrides of PrintReportCommandImplBase<PrintGridArgs,PrintGridArgs.Response>

        /// <summary>
        /// Session ids are joined with '|', so ids 4 and 7 log as "sids: 4|7".
        /// </summary>
        protected override string[] FormatTransactionLogArgs(Contracts.Command.Reports.PrintGridArgs args)
        {
            return new[] { "sids: " + string.Join("|", args.SessionIds) };
        }

        protected override IReport CreateReport(Contracts.Command.Reports.PrintGridArgs args, IReadOnlySession nhReadonlySession)
        {

            // This serves only as a precondition: if no printer is marked default, the command
            // fails before any session is read.
            var defaultPrinter = nhReadonlySession.QueryOver<Printer>()
                .Where(p => p.IsDefault)
                .Take(1)
                .SingleOrDefault();

            if (defaultPrinter == null)
            {
                throw new Exception("No default printer");
            }

            // The first sort key is the alphabetically lowest race class code among a session's
            // groups; classes "B" and "A" give "A". Ties go to scheduled start time, then number.
            // Sessions with no active competitors are removed after ordering.
            var sessions = nhReadonlySession.QueryOver<Session>()
                .WhereRestrictionOn(s => s.Id).IsIn(args.SessionIds)
                .List()
                .OrderBy(s => s.Groups.Select(g => g.RaceClass.Code).OrderBy(x => x).FirstOrDefault())
                .ThenBy(s => s.ScheduledStartTime)
                .ThenBy(s => s.Number)
                .Where( s => s.ActiveRaceCompetitors.Count > 0)
                .ToList();

            // This stays null when no session is left, and the null is returned as the result.
            ReportBase report = null;

            if (sessions.Any())
            {
                // The event is taken from the first session in sort order.
                var evt = sessions.First().Event;
                var track = sessions.First().Track;

                foreach (var session in sessions)
                {
                    // A hash that differs from LastGridHash means the grid changed since it was
                    // last stored, so the version goes up by one (2 becomes 3). These entities
                    // came from the read-only session, so the change is persisted later through
                    // the writable session.
                    var gridHash = session.CalculateGridHash();
                    if (gridHash != session.LastGridHash)
                    {
                        session.GridVersion += 1;
                        session.LastGridHash = gridHash;
                        _sessionsToUpdate.Add(session);
                    }
                }
                // GridList gives a list report. Any other format gives full pages, in landscape
                // only for Landscape.
                if (args.Format == GridReportFormat.GridList)
                {
                    report = new ObriNo.Reports.Grid.SessionGridListReport(_printProcessor, evt, sessions.ToSessionGridV2());
                }
                else
                {
                    // The final flag is true only for GridFullInverse.
                    report = new ObriNo.Reports.Grid.FullPageGridReport(_printProcessor, evt, sessions.ToSessionGridV2(),
                        args.Format == GridReportFormat.GridFullInverse);
                }

                report.PrepareDocument();
            }

            return report;
        }

        /// <summary>
        /// Each changed session is reloaded by id through the writable session, and the hash and
        /// version are copied from the read-only copy. All updates commit in one transaction. When
        /// no grid changed, no transaction is opened.
        /// </summary>
        protected override void AfterReportPrinted(Contracts.Command.Reports.PrintGridArgs args, NHibernate.ISession nhSession)
        {
            // The base behaviour runs first, whether or not any session needs updating.
            base.AfterReportPrinted(args, nhSession);
            if (!_sessionsToUpdate.Any())
            {
                return;
            }

            using (var transaction = nhSession.BeginTransactionEx())
            {
                foreach (var session in _sessionsToUpdate)
                {
                    var sessionToUpdate = nhSession.Get<Session>(session.Id);
                    sessionToUpdate.LastGridHash = session.LastGridHash;
                    sessionToUpdate.GridVersion = session.GridVersion;
                    nhSession.Update(sessionToUpdate);
                }
                transaction.Commit();

            }
        }
        #endregion
    }
    
#region Commands
    /// <summary>
    /// Like the other command classes, this only binds the contract name to PrintResultImpl.
    /// </summary>
    public class PrintResult : CommandBase<Contracts.Command.Reports.PrintResultArgs, Contracts.Command.Reports.PrintResultArgs.Response, PrintResultImpl>
    {
        #region Overrides of CommandBase

        public override string Name => Contracts.Command.Reports.PrintResultArgs.Command;
        #endregion
    }
    #endregion
}
