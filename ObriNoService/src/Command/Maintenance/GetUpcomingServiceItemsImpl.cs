/*
 * Lists service items that are close to due on karts that are not archived. Execute first calls
 * KartMaintenanceQueries.CalculateKartUsage for each such kart. Then, in the same transaction, it
 * runs raw SQL that pairs each kart's latest service log per item with its summed usage. The rows
 * are mapped through QueryResult, the hours or laps left are worked out, and only rows under a
 * fixed threshold are kept.
 */
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Dto.Maintenance;
using ObriNoService.Queries;
using Castle.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Transform;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;
using ServiceIntervalType = ObriNoService.Contracts.Dto.Maintenance.ServiceIntervalTypeInfo;

namespace ObriNoService.Command.Maintenance
{
    public class GetUpcomingServiceItemsImpl : CommandImplBase<GetUpcomingServiceItemsArgs, GetUpcomingServiceItemsArgs.Response>
    {
        private readonly ISession _nhSession;

        public GetUpcomingServiceItemsImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetUpcomingServiceItemsArgs.Response Execute(GetUpcomingServiceItemsArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                foreach (var kart in _nhSession.Query<Kart>().Where(k => !k.Archived).ToList())
                {
                    KartMaintenanceQueries.CalculateKartUsage(_nhSession, kart, DateTime.UtcNow);
                }

                // This value bounds which usage rows the query sums. In the SQL, the left join to
                // sl2 looks for a later log for the same kart and item, and keeping only rows
                // where sl2.Id is null leaves the latest log. The inner joins drop any kart and
                // item pair that has no service log or no usage rows up to this date.
                var now = DateTime.Now;
                // For each row, the remaining amount is the interval minus the usage since the
                // last change, clamped at zero, and the other measure is set to zero, so the final
                // filter must check the type. Example for a Laps item with interval 500: 1200
                // current laps and 800 at the last change leave 100, which is under 200, so the
                // row is kept; 1400 current laps give -100, which is clamped to 0 and also kept.
                // Hours items are kept when fewer than 8 hours remain, with run times converted
                // through TimeStamp.
                var items = _nhSession.CreateSQLQuery(
                    @"select  k.id as KartId, 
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
group by k.id, k.number, k.name, rc.NumberBgColour, rc.NumberFgColour, si.id, si.ServiceIntervalType, si.Description, sl.LastChanged, sl.LapsAtLastChange, sl.RunTimeAtLastChange")
                    .SetDateTime("date", now)
                    .SetBoolean("showArchived", false)
                    .SetResultTransformer(Transformers.AliasToBean(typeof(QueryResult)))
                    .List<QueryResult>()
                    .Select(x => new UpcomingServiceItem
                    {
                        KartId = (int)x.KartId,
                        KartNumber = x.KartNumber,
                        KartName = x.KartName,
                        KartNumberBgColour = x.KartNumberBgColour,
                        KartNumberFgColour = x.KartNumberFgColour,
                        ServiceItemId = (int)x.ServiceItemId,
                        ServiceIntervalType = (ServiceIntervalType)x.ServiceIntervalType,
                        Description = x.Description,
                        LastWork = x.LastWork,
                        HoursRemaining = Math.Max(0, x.ServiceIntervalType == RaceManagement.Core.Model.Maintenance.ServiceIntervalType.Hours ? x.ServiceInterval - (new ObriNo.Core.Model.TimeStamp(x.CurrentTime) - new ObriNo.Core.Model.TimeStamp(x.LastRunTime)).ToTimeSpan().TotalHours : 0),
                        LapsRemaining = (int)Math.Max(0, x.ServiceIntervalType == RaceManagement.Core.Model.Maintenance.ServiceIntervalType.Laps ? x.ServiceInterval - (x.CurrentLaps - x.LastLaps) : 0)
                    })
                    .ToArray()
                    .Where(x => (x.ServiceIntervalType == ServiceIntervalType.Hours && x.HoursRemaining < 8) || (x.ServiceIntervalType == ServiceIntervalType.Laps && x.LapsRemaining < 200))
                    .ToArray();

                tx.Commit();

                return Success(new GetUpcomingServiceItemsArgs.Response
                {
                    ServiceItems = items
                });
            }
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Row shape for AliasToBean: each property name matches a column alias or column name in
        /// the SQL, and its type must be assignable from what the database returns for that column.
        /// Ids arrive as long and are cast to int when the DTO is built.
        /// </summary>
        private class QueryResult
        {
            public long KartId { get; set; }
            public string KartNumber { get; set; }
            public string KartName { get; set; }
            public string KartNumberBgColour { get; set; }
            public string KartNumberFgColour { get; set; }
            public long ServiceItemId { get; set; }
            public long ServiceInterval { get; set; }
            public RaceManagement.Core.Model.Maintenance.ServiceIntervalType ServiceIntervalType { get; set; }
            public string Description { get; set; }
            public DateTime LastWork { get; set; }
            public int LastLaps { get; set; }
            public long LastRunTime { get; set; }
            public long CurrentLaps { get; set; }
            public long CurrentTime { get; set; }
        }
    }
}
