/*
 * Compiles every raw SQL and HQL string listed in the two tables against the schema that the
 * mapping generates. A renamed table or column then fails the test with a message that names where
 * the statement lives. Native statements are split on semicolons and sent one by one. Each named
 * parameter found in the text is bound to DBNull so the statement can be prepared. HQL strings go
 * through CreateQuery, which parses them against the mapping. All failures are collected and
 * reported in one assertion.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using Xunit;

namespace RaceManagement.Core.Tests
{
    public class RawSqlTests : IDisposable
    {
        /// <summary>
        /// A Guid in the file name gives each test instance its own database.
        /// </summary>
        private readonly string _databaseFile = Path.Combine(Path.GetTempPath(), $"racecore-sql-{Guid.NewGuid():N}.db3");

        // The SQL and HQL the code sends past the mapping, copied verbatim from where it stands.
        // EventQueries.BuildEventResults_old is left out: nothing calls it, and its
        // "s.SessionType.Id" is a column no schema can have.
        private static readonly (string Where, string Sql)[] NativeSql =
        {
            ("PrintNotificationsReport", @"CREATE TEMP TABLE IF NOT EXISTS _Laps(TimeStamp BIGINT, Time DATETIME, LapNumber INT); " +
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
                                     "DROP TABLE _Laps; "),
            ("UpdatePointScheme", "UPDATE [PointsSchemeBase] SET [discriminator]=:discriminator where Id=:id"),
            ("GetRaceClassesImpl", "select rc.*, (select max(e.Date) from Event e join ChampionshipToEvent c2e on c2e.EventId = e.id join Championship c on c.id = c2e.ChampionshipId where c.RaceClassId = rc.id) as LastUsed from RaceClass rc " + "where rc.Archived = 0 " + "order by LastUsed desc"),
            ("GetUpcomingServiceItemsImpl", @"select  k.id as KartId, 
k.number as KartNumber, 
k.name as KartName, 
rc.NumberBgColour as KartNumberBgColour, 
rc.NumberFgColour as KartNumberFgColour, 
si.id as ServiceItemId, 
si.ServiceInterval, 
si.ServiceIntervalType as ServiceIntervalType, 
si.Description as Description,
sl.LastChanged as LastWork,
sl.LapsAtLastChange as LastLaps,
sl.RunTimeAtLastChange as LastRunTime,
Sum(ul.Laps) as CurrentLaps,
sum(ul.RunTime) as CurrentTime
from ServiceItem si 
join KartServiceLog sl on sl.ServiceItemId = si.Id
left join KartServiceLog sl2 on sl2.ServiceItemId = si.Id and sl2.KartId = sl.KartId and sl.LastChanged < sl2.LastChanged
join KartUsageLog ul on ul.KartId = sl.KartId and ul.UsageDate <= :date
join kart k on k.id = sl.KartId
join RaceClass rc on rc.id = k.ClassId
where sl2.Id is null and k.archived=:showArchived
group by k.id, k.number, k.name, rc.NumberBgColour, rc.NumberFgColour, si.id, si.ServiceIntervalType, si.Description, sl.LastChanged, sl.LapsAtLastChange, sl.RunTimeAtLastChange"),
            ("GetEventCompetitorsImpl", @"select ct.ChampionshipId, max(s.RoundNumber) 
                           from ChampionshipScore s 
                           join CompetitorChampScores cs on cs.id = s.CompetitorChampScoresId 
                           join ChampionshipTable ct on ct.id = cs.Id 
                           where ct.ChampionshipId in (:ChampionshipIds) 
                           group by ct.ChampionshipId"),
            ("GetEventSessionListImpl", @"select s.Id, gs.CompetitorGroupId, g.RaceClassId from CompetitorGroup g join CompetitorGroupToSession gs on gs.CompetitorGroupId = g.id join Session s on s.id = gs.SessionId where g.Eventid = :eventId; "),
            ("GetSessionResult", "DELETE FROM ConfirmedResult WHERE SessionId=:SessionId and Id NOT IN (:IdsToKeep)"),
            ("Bootstrapper", "insert into SessionTypeBase (Id, discriminator, Name, \"Order\", Code) values (:id, :discriminator, :name, :order, :code)"),
            ("NHibernateExtensions.LoadSessionPassings", @"SELECT Id, PassingNumber, Channel, Timestamp, Time, StatusFlags, LoopId, SessionId, PassingId, Flags, Discarded FROM AuxInput WHERE SessionId = :sessionId"),
            ("NHibernateExtensions.LoadSessionPassings", @"SELECT p.Id, p.PassingNumber, p.Transponder, p.Timestamp, p.Time, p.Hits, p.Signal, p.Noise, p.LapNumber, p.Status, p.Source, p.Driver, p.StatusFlags, p.TyreType, p.LoopId, p.SessionId, p.RaceCompetitorId, COALESCE(txp.Id, p.Transponder) as DisplayTransponder FROM Passing p LEFT OUTER JOIN Transponder txp on txp.LongNumber = p.Transponder and p.Transponder > 0 WHERE p.SessionId = :sessionId"),
            ("NHibernateExtensions.GetNumberDisplayModeForEventCompetitor", "Select EventId from EventCompetitor where Id=:eventCompetitorId"),
            ("RaceClassByMostRecentUsageQuery", "select rc.*, (select max(e.Date) from Event e join ChampionshipToEvent c2e on c2e.EventId = e.id join Championship c on c.id = c2e.ChampionshipId where c.RaceClassId = rc.id) as LastUsed from RaceClass rc where rc.Archived = 0 order by LastUsed desc"),
        };

        /// <summary>
        /// HQL names entities and properties, not tables and columns, so these strings are checked
        /// through the query parser rather than EXPLAIN; the Where part only labels a failure.
        /// </summary>
        private static readonly (string Where, string Hql)[] Hql =
        {
            ("UpdateDisplaySettingsImpl", "DELETE  FROM FlagPoint WHERE Id NOT IN (:idsList)"),
            ("GetEventSessionListImpl", "update Event e set TimingUuid = coalesce(e.TimingUuid, :newId) where e.Id = :eventId"),
            ("GetEventSessionListImpl", "update Session s set TimingUuid = coalesce(s.TimingUuid, :newId) where s.Id = :sessionId"),
            ("ClientAdminClient", "update Event e set LastSync = :now, LastSyncHash = :hash, QueuedForSync=0 where e.Id = :eventId"),
            ("ClientAdminClient", "update Event e set TimingUuid = coalesce(e.TimingUuid, :newId), QueuedForSync=1 where e.Id = :eventId"),
        };

        [Fact]
        public void RawSqlOfTheCode_PreparesAgainstTheGeneratedSchema()
        {
            // Failures are collected rather than thrown at once, so a single run lists every
            // broken statement.
            var failures = new List<string>();
            using var factory = SessionFactoryBuilder.Build(_databaseFile);
            using var nh = factory.OpenSession();

            foreach (var (where, sql) in NativeSql)
            {
                // Splitting on ';' works because no listed statement has a semicolon inside a
                // string literal; the empty pieces after trailing semicolons are skipped.
                foreach (var statement in sql.Split(';').Where(s => s.Trim().Length > 0))
                {
                    using var command = nh.Connection.CreateCommand();
                    // EXPLAIN compiles a statement without running it; a batch's own temp table is
                    // created so the statements after it can be compiled.
                    var creates = statement.TrimStart().StartsWith("CREATE", StringComparison.OrdinalIgnoreCase);
                    // In the notifications batch, the CREATE TEMP TABLE piece runs for real so
                    // that the INSERT and SELECT after it can compile; its DROP is only explained,
                    // so IF NOT EXISTS keeps a later creation from failing.
                    command.CommandText = creates ? statement : "EXPLAIN " + statement;
                    // The pattern takes a colon followed by word characters when no colon or word
                    // character comes just before it, so "Id=:id" yields "id"; Distinct binds a
                    // name that appears twice only once.
                    foreach (var name in Regex.Matches(statement, @"(?<![:\w]):(\w+)").Select(m => m.Groups[1].Value).Distinct())
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = name;
                        // The value only lets the statement bind; under EXPLAIN it is never used.
                        parameter.Value = DBNull.Value;
                        command.Parameters.Add(parameter);
                    }

                    try
                    {
                        // A missing table or column surfaces here as a DbException; it is recorded
                        // with its label, its message flattened onto one line, and the statement
                        // that caused it.
                        command.ExecuteNonQuery();
                    }
                    catch (DbException e)
                    {
                        failures.Add($"{where}: {e.Message.Replace(Environment.NewLine, " ")} in {statement.Trim()}");
                    }
                }
            }

            foreach (var (where, hql) in Hql)
            {
                try
                {
                    // CreateQuery parses and translates the HQL against the mapping without
                    // running it; an unknown entity or property throws a HibernateException.
                    nh.CreateQuery(hql);
                }
                catch (HibernateException e)
                {
                    failures.Add($"{where}: {e.Message}");
                }
            }

            // The assertion message joins every recorded failure, one per line.
            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        }

        public void Dispose()
        {
            // Removes the database file the test created.
            if (File.Exists(_databaseFile)) File.Delete(_databaseFile);
        }
    }
}
