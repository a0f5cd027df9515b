/*
 * Builds a kart's maintenance snapshot: total laps and minutes, fuel left, last safety check,
 * remaining interval for each service item, and the last change of each component. Inside one
 * transaction, Execute loads the kart and its latest safety check. It recalculates usage up to
 * now, reads usage for the requested date range, and loads the settings row with id 1. It then
 * joins every service item and every component with this kart's newest log. After the commit, it
 * derives the fuel figures from the settings and the usage tuple. In that tuple, Item1 is laps and
 * Item2 is run time. CalculateServiceRemainingHours handles hour-based items.
 */
using System;
using System.Linq;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Dto.Maintenance;
using ObriNoService.Queries;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Exports;

namespace ObriNoService.Command.Maintenance
{
    public class GetKartMaintenanceInfo : CommandBase<GetKartMaintenanceInfoArgs, GetKartMaintenanceInfoArgs.Response, GetKartMaintenanceInfoImpl>
    {
        public override string Name => GetKartMaintenanceInfoArgs.Command;
    }
    
    public class GetKartMaintenanceInfoImpl : CommandImplBase<GetKartMaintenanceInfoArgs, GetKartMaintenanceInfoArgs.Response>
    {
        
        private readonly ISession _nhSession;

        public GetKartMaintenanceInfoImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetKartMaintenanceInfoArgs.Response Execute(GetKartMaintenanceInfoArgs args)
        {
            // An exception thrown inside this block leaves it without reaching Commit.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var kart = _nhSession.Get<Kart>(args.KartId);
                if (kart == null)
                {
                    throw new Exception($"Kart {args.KartId} not found");
                }
            
                // Only the newest safety check for this kart is kept; with none, the result is
                // null.
                var safetyCheck = _nhSession.Query<KartSafetyCheckLog>().Where(l => l.Kart.Id == args.KartId)
                    .OrderByDescending(l => l.CheckTime)
                    .FirstOrDefault();

                // Usage is recalculated up to the current UTC time before the ranged read on the
                // next line.
                KartMaintenanceQueries.CalculateKartUsage(_nhSession, kart, DateTime.UtcNow);
            
                var kartUsage = KartMaintenanceQueries.GetKartUsageAt(_nhSession, kart, args.FromDate, args.ToDate);

                // Settings are a single row with the fixed id 1; if it is absent, the command
                // throws.
                var settings = _nhSession.Get<KartMaintenanceSettings>(1);
                if (settings == null)
                {
                    throw new Exception("No maintenance settings found");
                }

                // Every service item is loaded into memory and then group-joined to this kart's
                // logs by entity. Each item appears exactly once, with its newest log, or with a
                // null log if it was never serviced.
                var serviceItems = _nhSession.Query<ServiceItem>().ToList()
                    .GroupJoin(_nhSession.Query<KartServiceLog>().Where(x => x.Kart.Id == args.KartId),
                        si => si,
                        l => l.ServiceItem, 
                        (si, l) => 
                            new { 
                                si, 
                                Log = l.OrderByDescending(x => x.LastChanged).FirstOrDefault()
                            })
                    .Select(x => {
                        var log = new KartServiceItemLogInfo
                        {
                            ServiceItemId = x.si.Id,
                            ServiceIntervalType = (ServiceIntervalTypeInfo)x.si.ServiceIntervalType,
                            Description = x.si.Description,
                            LastWork = x.Log?.LastChanged
                        };
                        
                        log.HoursRemaining = CalculateServiceRemainingHours(x.si, x.Log, kartUsage);

                        // Laps remaining are computed only for lap-based items that have a log
                        // with a nonzero lap count; otherwise the value is 0. For example, an
                        // interval of 500, 1200 total laps and 900 at the last change give 200.
                        // With 1500 total laps the result would be -100, which is clamped to 0.
                        log.LapsRemaining = Math.Max(0,(x.Log != null
                                                        && x.si.ServiceIntervalType == ServiceIntervalType.Laps
                                                        && x.Log.LapsAtLastChange != 0)
                                                        
                            ? (x.si.ServiceInterval - (kartUsage.Item1 - x.Log.LapsAtLastChange))
                            : 0);

                        return log;
                    })
                    .ToArray();

                // Same join pattern as for service items, but components only report when they
                // were last changed.
                var componentLogs = _nhSession.Query<KartComponent>().ToList()
                    .GroupJoin(_nhSession.Query<KartComponentLog>().Where(x => x.Kart.Id == args.KartId),
                        c => c,
                        l => l.Component, 
                        (c, l) => 
                            new { 
                                c, 
                                Log = l.OrderByDescending(x => x.LastChanged).FirstOrDefault()
                            })
                    .Select(x =>
                    {
                        return new KartComponentLogInfo
                        {
                            KartComponentId = x.c.Id,
                            Description = x.c.Description,
                            LastWork = x.Log?.LastChanged
                        };
                    })
                    .ToArray();


                // The commit comes before the fuel figures, which use only values already loaded.
                tx.Commit();

                // Run time converted to minutes and truncated by the cast below: 5430 seconds
                // gives 90.5, reported as 90.
                var total = kartUsage.Item2.TotalSeconds / 60;

                // -1 marks a kart that was never refueled (null or MinValue). Otherwise: 40 laps
                // per tank, 130 total laps and 100 laps at refuel give 10, and the result never
                // drops below 0.
                var fuelRemaining = kart.LastRefueled == null || kart.LastRefueled == DateTime.MinValue
                    ? -1
                    : Math.Max(0,
                        settings.FuelLapsPerTank - (kartUsage.Item1 - kart.LapsAtLastRefuel));

                // Continuing the example, 10 of 40 laps gives 25 percent. The -1 marker is
                // reported as 0 percent.
                var fuelPercentage = fuelRemaining == -1
                    ? 0 
                    : (double)fuelRemaining / settings.FuelLapsPerTank * 100;

                return Success(new GetKartMaintenanceInfoArgs.Response
                {
                    LastSafetyCheckTime = safetyCheck?.CheckTime ?? DateTime.MinValue,
                    TotalLaps = kartUsage.Item1,
                    TotalMinutes = (int)total,
                    FuelLapsLeft = fuelRemaining,
                    FuelPercentage = (int)fuelPercentage,
                    ServiceItems = serviceItems,
                    Components = componentLogs
                    
                });
            }
        }

        /// <summary>
        /// Returns 0 for items that are not hour-based. A missing log counts the interval from zero
        /// run time. For example, a 50-hour interval is 3000 minutes; at 120 hours of usage, with
        /// the last change at 100 hours, 30 hours remain. A negative result is clamped to 0.
        /// </summary>
        private static double CalculateServiceRemainingHours(ServiceItem si, KartServiceLog log, Tuple<int, TimeStamp> kartUsage)
        {
            if (si.ServiceIntervalType != ServiceIntervalType.Hours)
            {
                return 0;
            }
                    
            var startHours = log == null 
                ? TimeStamp.Zero 
                : log.RunTimeAtLastChange;
            
            var hoursRemaining = (TimeStamp.FromMinutes(si.ServiceInterval * 60)
                                  -
                                  (kartUsage.Item2 - startHours))
                .ToTimeSpan().TotalHours;

            return Math.Max(0, hoursRemaining);

        }
        
        /// <summary>
        /// The session is released before the base class disposes.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

    }
    
    
    
    
    
}
