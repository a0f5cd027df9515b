/*
 * Builds per-session result records for an event and checks whether karts exist for given classes.
 * BuildEventResults loads the event with its sessions and laps grouped by session id. It keeps
 * only started sessions that are finished or confirmed. Each non-null confirmed result becomes an
 * ImportSessionResult with the competitor's valid laps, sector times, kart type and an average lap
 * time that leaves out slow outliers. BuildEventResults_old builds a smaller record from one
 * native SQL query. HasKartsForClasses counts karts that are not archived in the given classes.
 */
using System;
using System.Linq;
using ObriNo.Core.Data;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Integrations.Import;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Queries;

namespace ObriNoService.Queries
{
    public static class EventQueries
    {
        /// <summary>
        /// Passes the session's Kart QueryOver to the private overload as a factory, so the
        /// filtering is written once against IQueryOver.
        /// </summary>
        public static bool HasKartsForClasses(this ISession nhSession, int[] classIds)
        {
            return HasKartsForClasses(classIds, () => nhSession.QueryOver<Kart>());
        }

        /// <summary>
        /// Counts karts that are not archived and whose class id is in classIds with a SQL row
        /// count, and returns true when at least one matches.
        /// </summary>
        private static bool HasKartsForClasses(int[] classIds, Func<NHibernate.IQueryOver<Kart, Kart>> getKarts)
        {
            return getKarts()
                .Where(k => !k.Archived)
                .WhereRestrictionOn(k => k.Class.Id)
                .IsIn(classIds)
                .RowCount() > 0;
        }

        /// <summary>
        /// Returns one record per confirmed result in any session of the event, reading session,
        /// track and competitor columns through joins instead of loading entity graphs.
        /// </summary>
        private static ImportSessionResult[] BuildEventResults_old(this IReadOnlySession nhSession, int eventId)
        {
            // I'm not finding an easier way with NHibernate to do this,
            // so I'm just going to use standard SQL query to get the necessary fields at once and put them into memory.
            // There can be hundreds of records to fetch, and fetching confirmationResults and the nested models was
            // taking way too long.
            var confirmedResults = nhSession.CreateSQLQuery(
                "SELECT {cr.*}," +
                "       s.Id as SessionId," +
                "       s.Name as SessionName," +
                "       t.Name as TrackName," +
                "       c.ExternalId as CompetitorExternaId," +
                "       s.RaceStartTime as SessionStartTime," +
                "       c.Name as CompetitorName, " +
                "       s.SessionType.Id as SessionTypeId " +
                "FROM ConfirmedResult cr " +
                "JOIN Session s on s.Id = cr.SessionId " +
                "JOIN RaceCompetitor rc on rc.id = cr.RaceCompetitorId " +
                "JOIN EventCompetitor ec on ec.id = rc.EventCompetitorId " +
                "JOIN Competitor c on c.Id = ec.CompetitorId " +
                "JOIN Track t on t.Id = s.TrackId " +
                "WHERE s.EventId=:eventId")
                .AddEntity("cr", typeof(ConfirmedResult))
                .AddScalar("SessionId", NHibernate.NHibernateUtil.Int32)
                .AddScalar("SessionName", NHibernate.NHibernateUtil.String)
                .AddScalar("TrackName", NHibernate.NHibernateUtil.String)
                .AddScalar("CompetitorExternaId", NHibernate.NHibernateUtil.String)
                .AddScalar("SessionStartTime", NHibernate.NHibernateUtil.DateTime)
                .AddScalar("CompetitorName", NHibernate.NHibernateUtil.String)
                .SetInt32("eventId", eventId)
                .List<object[]>();

            // Each row arrives as an object array, with the ConfirmedResult entity at index 0
            // followed by the scalars in the order they were added. This mapping reports
            // StartPosition as grid position plus one and carries no laps or average.
            var importSessionResults = confirmedResults.Select(r =>
            {
                var cr = (ConfirmedResult) r[0];
                var timingSessionId = (int)r[1];
                var timingSessionName = (string) r[2];
                var trackName = (string)r[3];
                var customerNumber = (string) r[4];
                var sessionStartTime = (DateTime) r[5];
                var competitorName = (string) r[6];
                var sessionType = (int)r[7];

                return new ImportSessionResult
                {
                    TimingSessionId = timingSessionId,
                    TimingSessionName = timingSessionName,
                    TrackName = trackName,
                    NumberOfLaps = cr.Laps,
                    Position = cr.Position,
                    StartPosition = cr.GridPosition + 1,
                    BestLapTime = cr.BestLapTime.LongValue,
                    CustomerId = customerNumber,
                    CompetitorName = competitorName,
                    SessionStartTime = sessionStartTime
                };
            }).ToArray();

            return importSessionResults;
        }

        /// <summary>
        /// Returns the loaded event together with the results, so callers can use event details
        /// without a second query.
        /// </summary>
        public static (Event eventResult, ImportSessionResult[] sessionResults) BuildEventResults(this IReadOnlySession nhSession, int eventId)
        {
            // Only the event and the laps dictionary keyed by session id are used; the middle
            // value of the tuple is discarded.
            var (ev, _, lapsBySession) = GetEventWithSessionsAndLapsQuery.GetEventWithSessionsAndLaps(nhSession, eventId);
            
            var promoter = ev.Promoter;
            var bookingEventId = ev.BookingEventId;
            var eventUrl = ev.GetResultsUrl();

            // Sessions with no race start time, or with a status other than Finished or
            // ResultConfirmed, are left out, so RaceStartTime.Value below always has a value.
            var importSessionResults = ev.Sessions
                .Where(s => s.RaceStartTime.HasValue && (s.Status == RaceStatus.Finished || s.Status == RaceStatus.ResultConfirmed))
                .SelectMany(s => s.ConfirmedResults
                    .Where(r => r != null)
                    .Select(r =>
                    {
                        var timingSessionId = s.Id;
                        var timingSessionName = s.Name;
                        var trackName = s.Track.Name;
                        // Competitor fields are read through a null-conditional chain, so a result
                        // with a missing race or event competitor yields a null id and name rather
                        // than throwing.
                        var customerNumber = r.RaceCompetitor?.EventCompetitor?.Competitor?.ExternalId;
                        var competitorName = r.RaceCompetitor?.EventCompetitor?.Competitor?.Name;
                        var sessionStartTime = s.RaceStartTime.Value;

                        var sessionType = s.SessionType.Id;
                        // Kart type is the class code of the first kart the race competitor used,
                        // or the race class code when the kart list is null or empty.
                        var kartType = (r.RaceCompetitor?.Karts?.Select(k => k.Class.Code)?.FirstOrDefault()) ?? r.RaceCompetitor?.RaceClassCode;

                        // A session with no entry in the laps dictionary gives null here, which
                        // makes laps an empty array below.
                        var lapsAll = lapsBySession.TryGetValue(s.Id, out var sessionLaps) ? sessionLaps : null;

                        // Filter laps for this competitor (only if their time of day has been received)

                        // Workaround.  Get the laps directly.
                        var laps = lapsAll?.Where(l => l.IsComplete
                                                       && l.Status == LapStatus.Valid
                                                       && l.LapNumber > 0
                                                       && l.RaceCompetitorId == r.RaceCompetitorId
                                                       && l.TimeOfDay.HasValue)
                            .Select(l => new ImportSessionResultLap
                            {
                                LapNumber = l.LapNumber,
                                LapTime = l.LapTime.LongValue,
                                Time = l.TimeOfDay.Value,
                                SectorTimes = l.NumberOfSectors > 1 ? Enumerable.Range(1, l.NumberOfSectors).Select(sn =>
                                {
                                    // Sector numbers run from 1 to NumberOfSectors and a missing
                                    // sector time is written as 0; laps with one sector or fewer
                                    // get an empty array.
                                    var st = l.GetSectorTime(sn);
                                    return st == null ? 0L : st.Value.LongValue;
                                }).ToArray() : new long[0]
                            }).ToArray() ?? new ImportSessionResultLap[0];

                        // Dump any 'outlier/slow' laps at the start of the race by ignoring laps from the slowest 10% of laps that are
                        // also more than 5secs off being the fastest of all 
                        var maxToSkip = laps.Length / 10;
                        // Laps are sorted slowest first, and at most a tenth of them (rounded
                        // down) are dropped, stopping at the first lap within 5000 of the best
                        // lap. For example, 25 laps with a best of 60000 and slowest laps of
                        // 70000, 66000 and 62000 give maxToSkip 2, so 70000 and 66000 are skipped.
                        // With fewer than ten laps nothing is skipped.
                        var relevantLaps = laps.OrderByDescending(x => x.LapTime)
                            .SkipWhile((x, i) => i < maxToSkip && x.LapTime > r.BestLapTime.LongValue + 5000)
                            .ToList();
                        // The average is truncated to a whole value and is 0 when the competitor
                        // has no qualifying laps.
                        var averageLapTime = relevantLaps.Count == 0 ? 0 : (long)relevantLaps.Average(x => x.LapTime);

                        return new ImportSessionResult
                        {
                            TimingSessionId = timingSessionId,
                            TimingSessionName = timingSessionName,
                            SessionType = sessionType,
                            TrackName = trackName,
                            NumberOfLaps = r.Laps,
                            Position = r.Position,
                            StartPosition = r.GridPosition,
                            BestLapTime = r.BestLapTime.LongValue,
                            CustomerId = customerNumber,
                            CompetitorName = competitorName,
                            SessionStartTime = sessionStartTime,
                            AverageLapTime = averageLapTime,
                            InitialKartNumber = r.RaceCompetitor?.InitialKartNumber,
                            KartType = kartType,
                            Laps = laps
                        };
                    }));

            // SelectMany is lazy, so all the per-result work above runs here when the sequence is
            // turned into an array.
            return (ev, importSessionResults.ToArray());
        }
    }
}
