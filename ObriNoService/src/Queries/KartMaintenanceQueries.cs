/*
 * Rebuilds per-day kart usage from timing passings and sums that usage over a date range.
 * CalculateKartUsage walks the kart's transponder history as consecutive periods. It queries the
 * valid finish-line passings for each period and adds laps and run time into one KartUsageLog per
 * calendar day. The latest stored log's day is recomputed rather than added to. New logs are saved
 * and that latest log is updated. GetKartUsageAt then totals the stored logs, so it reflects only
 * what earlier CalculateKartUsage calls persisted.
 */
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Model.Maintenance;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using RaceManagement.Core.Model;

namespace ObriNoService.Queries
{
    public static class KartMaintenanceQueries
    {
        public static void CalculateKartUsage(this ISession nhSession, Kart kart, DateTime date)
        {
            // The most recent stored log marks where recomputation resumes, and its day gets
            // rebuilt from scratch.
            var lastLog = nhSession.QueryOver<KartUsageLog>()
                .Where(l => l.Kart.Id == kart.Id).OrderBy(x => x.UsageDate).Desc
                .Take(1).SingleOrDefault();

            var logs = kart.TransponderLog.OrderBy(x => x.Key).ToList();

            var existing = new Dictionary<DateTime, KartUsageLog>();
            if (lastLog != null)
                existing[lastLog.UsageDate.Date] = lastLog;

            var newLogSaved = false;

            for (int i = 0; i < logs.Count; i++)
            {
                var from = logs[i].Key;
                // Each transponder entry is active until the next one starts; the last entry runs
                // up to the requested date.
                var to = i < logs.Count - 1
                    ? logs[i + 1].Key
                    : date;

                if (to > date)
                    continue;

                // Skips periods that ended on a day before the last logged day.
                if (lastLog != null && !(from.Date >= lastLog.UsageDate.Date || (from.Date <= lastLog.UsageDate.Date && to.Date >= lastLog.UsageDate.Date)))
                    continue;

                // Clamps the start to the beginning of the last logged day, so that day is counted
                // in full once more.
                if (lastLog != null && from < lastLog.UsageDate.Date)
                    from = lastLog.UsageDate.Date;

                RaceManagement.Core.Model.Passing p = null;
                Loop l = null;

                // Groups the valid passings on finish or start-finish loops by race competitor.
                // Each row holds the first time, the passing count and the min and max raw
                // timestamps.
                var passings = nhSession.QueryOver(() => p)
                        .JoinQueryOver(() => p.Loop, () => l)
                        .Where(() => p.Transponder == logs[i].Value
                                  && p.Time >= from
                                  && p.Time <= to
                                  && p.Session != null
                                  && (int)p.Status == (int)PassingStatus.Valid
                                  && l.LoopType.IsIn(new [] { LoopType.FinishLine, LoopType.StartFinish }))
                        .SelectList(list => list
                                      .SelectGroup(() => p.RaceCompetitor.Id)
                                      .SelectMin(() => p.Time)
                                      .SelectCount(() => p.Id)
                                      .SelectMin(() => p.RawTimestamp)
                                      .SelectMax(() => p.RawTimestamp))
                        .List<object[]>();

                foreach (var s in passings)
                {
                    var passingDate = (DateTime)s[1];
                    var day = passingDate.Date;
                    // Three passings for one competitor give 2 laps.
                    var laps = ((int)s[2]) - 1; // Laps = minus 1 for the start
                    var start = (RawTimeStamp)s[3];
                    var end = (RawTimeStamp)s[4];
                    // Run time is the span between the competitor's first and last passing.
                    var diff = (end - start).ToTimeStamp();

                    if (!existing.TryGetValue(day, out var log))
                    {
                        log = new KartUsageLog
                        {
                            Kart = kart,
                            UsageDate = day,
                        };
                        existing[day] = log;
                    }
                    else if (log == lastLog && !newLogSaved)
                    {
                        log.Laps = 0;
                        log.RunTime = TimeStamp.Zero;
                        newLogSaved = true;
                    }

                    if (diff > TimeStamp.Zero)
                    {
                        log.RunTime += diff;
                    }
                    log.Laps += laps;
                }                
            }

            foreach (var log in existing.Values)
            {
                // The latest stored log is already persisted, so it is updated; logs created in
                // this call are saved.
                if (log == lastLog)
                    nhSession.Update(log);
                else
                    nhSession.Save(log);
            }
        }

        public static Tuple<int, TimeStamp> GetKartUsageAt(this ISession nhSession, Kart kart, DateTime? fromDate, DateTime date)
        {
            KartUsageLog log = null;

            Expression<Func<bool>> expr;

            // For a date at 14:30, this gives 23:59:59 on the same day, so logs stamped anywhere
            // that day are included.
            var toEndOfDay = date.Date.AddDays(1).AddSeconds(-1);

            if (fromDate != null)
                expr = () => log.Kart.Id == kart.Id && log.UsageDate >= fromDate.Value.Date && log.UsageDate <= toEndOfDay;
            else
                expr = () => log.Kart.Id == kart.Id && log.UsageDate <= toEndOfDay;

            var existing =
                nhSession.QueryOver(() => log)
                    .Where(expr)
                    .Select(Projections.Sum(() => log.Laps),
                        Projections.Sum(() => log.RunTime))
                    .SingleOrDefault<object[]>();

            // The sums are null when no log matches, so they default to zero laps and zero time.
            return Tuple.Create((int)(existing[0] ?? 0), (TimeStamp)(existing[1] ?? TimeStamp.Zero));
        }
    }
}
