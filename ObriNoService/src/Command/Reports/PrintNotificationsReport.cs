/*
 * Prints the driver notifications for a set of sessions of one event. For each session id, a raw
 * SQLite batch builds a temporary lap table from passings and selects the session's specific and
 * unspecific driver notifications. Each notification gets the race time and lap at which it was
 * requested and seen, and then the table is dropped. Rows map onto Notification by column alias
 * and are grouped by session. If no session has any rows, no report is built and null is returned.
 */
using System;
using System.Collections.Generic;

using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports;
using ObriNo.Reports.Notifications;
using static ObriNo.Reports.Notifications.NotificationsReport;
using ObriNoService.Contracts.Command.Reports;

using NHibernate;
using NHibernate.Transform;

using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command.Reports
{
    public class PrintNotificationsReport : CommandBase<Contracts.Command.Reports.PrintNotificationsReportArgs, Contracts.Command.Reports.PrintNotificationsReportArgs.Response, PrintNotificationsReportImpl>
    {
        #region Overrides of CommandBase

        public override string Name => Contracts.Command.Reports.PrintNotificationsReportArgs.Command;

        #endregion
    }

    public class PrintNotificationsReportImpl : PrintReportCommandImplBase<Contracts.Command.Reports.PrintNotificationsReportArgs, Contracts.Command.Reports.PrintNotificationsReportArgs.Response>
    {
        private readonly IPrintProcessor _printProcessor;

        public PrintNotificationsReportImpl(IServiceLocator serviceLocator, IPrintProcessor printProcessor) : base(serviceLocator)
        {
            _printProcessor = printProcessor;
        }

        #region Overrides of PrintReportCommandImplBase<PrintNotificationsReportArgs,PrintNotificationsReportArgs.Response>

        protected override string[] FormatTransactionLogArgs(Contracts.Command.Reports.PrintNotificationsReportArgs args)
        {
            // Only the session ids are logged; the event id is not.
            return new[] { "sids: " + string.Join("|", args.SessionIds) };
        }

        protected override IReport CreateReport(ObriNoService.Contracts.Command.Reports.PrintNotificationsReportArgs args, IReadOnlySession nhReadonlySession)
        {
            // The event must exist before any session is queried.
            var evt = nhReadonlySession.Get<Event>(args.EventId);

            if (evt == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            var notificationsBySession = new Dictionary<NotificationSession, IList<Notification>>();
            // Each session is queried separately, and ids with no notifications add nothing.
            foreach (var sessionId in args.SessionIds)
            {
                // For each lap number of status 2 passings, _Laps keeps the earliest time, stored
                // as LapNumber+1, so passing lap 3 at 10:05 becomes lap 4 at 10:05. Race times are
                // seconds from race start times 1000: a request at 10:02:30 with start 10:00:00
                // gives 150000. CalledLapNumber and SeenLapNumber are the highest lap reached by
                // that time, or -1 when none is. An unseen notification gets SeenVal 0 and
                // SeenRaceTimeMs 0. CompetitorNumber uses the notification's number, then the
                // competitor's, then ''.
                const string query = @"CREATE TEMP TABLE IF NOT EXISTS _Laps(TimeStamp BIGINT, Time DATETIME, LapNumber INT); " +
                                     "INSERT INTO _Laps select min(p.TimeStamp), min(p.Time), (p.LapNumber + 1) as LapNumber from passing p where sessionid = :sessionId and status = 2 group by p.LapNumber; " +
                                     "select dn.SessionId, " +
                                     "s.name as SessionName, " +
                                     "s.RaceNumber as SessionRaceNumber, " +
                                     "dn.RequestedTime, ((strftime('%s', dn.RequestedTime, 'localtime') - strftime('%s', s.raceStartTime)) * 1000) as RequestedRaceTimeMs, " +
                                     "COALESCE((select max(l.LapNumber) from _Laps l where l.Time <= datetime(dn.RequestedTime, 'localtime')), -1) as CalledLapNumber, " +
                                     "COALESCE(dn.CompetitorNumber, c.number, '') as CompetitorNumber,  c.name as CompetitorName, dn.NotificationType, " +
                                     "COALESCE(dn.NotificationMessage, '') as NotificationMessage, " +
                                     "dn.SeenTime IS NOT NULL as SeenVal, " +
                                     "dn.SeenTime, COALESCE(((strftime('%s', dn.SeenTime, 'localtime') - strftime('%s', s.raceStartTime)) * 1000), 0) as SeenRaceTimeMs, " +
                                     "COALESCE((select max(l.LapNumber) from _Laps l where l.Time <= datetime(dn.SeenTime, 'localtime')), -1) as SeenLapNumber, " +
                                     "dn.IsCancelled from DriverNotification dn join session s on s.id = dn.SessionId left outer join RaceCompetitor rc on rc.id = dn.RaceCompetitorId left outer join EventCompetitor ec on ec.id = rc.EventCompetitorId left outer join Competitor c on c.id = ec.CompetitorId where dn.SessionId = :sessionId and dn.discriminator " +
                                     "in ('RaceManagement.Core.Model.SpecificDriverNotification', 'RaceManagement.Core.Model.UnspecificDriverNotification'); " +
                                     "DROP TABLE _Laps; ";

                // AliasToBean fills Notification properties named like the column aliases, so
                // renaming an alias in the SQL needs the matching property.
                var rows = nhReadonlySession
                    .CreateSQLQuery(query)
                    .SetInt32("sessionId", sessionId)
                    .SetResultTransformer(Transformers.AliasToBean<Notification>())
                    .List<Notification>();

                if (rows.Count > 0)
                {
                    // Session id, name and race number are joined from the one session and are the
                    // same on every row, so the first row supplies the key.
                    var headerRow = rows[0];
                    var session = new NotificationSession(headerRow.SessionId, headerRow.SessionName, headerRow.SessionRaceNumber);
                    notificationsBySession.Add(session, rows);
                }
            }

            if (notificationsBySession.Count == 0)
            {
                // Null means there is nothing to print, rather than an empty report.
                return null;
            }

            var report = new NotificationsReport(_printProcessor, evt, notificationsBySession);
            report.PrepareDocument();

            return report;
        }

        #endregion
    }
}
