/*
 * Builds one maintenance timeline for a kart from three sources: service logs, component logs and
 * fault reports. Execute first confirms the kart exists. It then queues three Future queries
 * filtered on that kart and materializes them. Each row is projected to
 * KartMaintenanceHistoryItemInfo with a source-specific id prefix and type. The merged sequence is
 * sorted newest first. The impl owns its read-only session and disposes it.
 */
using System;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Dto.Maintenance;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command.Maintenance
{
    public class GetKartMaintenanceHistory : CommandBase<GetKartMaintenanceHistoryArgs, GetKartMaintenanceHistoryArgs.Response, GetKartMaintenanceHistoryImpl>
    {
        public override string Name => GetKartMaintenanceHistoryArgs.Command;
    }
    
    public class GetKartMaintenanceHistoryImpl : CommandImplBase<GetKartMaintenanceHistoryArgs, GetKartMaintenanceHistoryArgs.Response>
    {
        
        private readonly RaceManagement.Core.Data.NHibernate.IReadOnlySession     _nhSession;

        public GetKartMaintenanceHistoryImpl(RaceManagement.Core.Data.NHibernate.IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetKartMaintenanceHistoryArgs.Response Execute(GetKartMaintenanceHistoryArgs args)
        {
            // If the id matches no kart, the lookup gives null and the command throws. The later
            // queries then compare against the loaded entity, not the raw id.
            var kart = _nhSession.Get<RaceManagement.Core.Model.Maintenance.Kart>(args.KartId);
            if (kart == null)
            {
                throw new Exception($"Kart {args.KartId} not found");
            }
            
            // Future defers each query, so NHibernate can send all three in one batch when the
            // first of them is enumerated.
            var logs = _nhSession.QueryOver<KartServiceLog>()
                .Where(l => l.Kart == kart)
                .OrderBy(l => l.LastChanged).Desc.Future();
            
            var componentLogs = _nhSession.QueryOver<KartComponentLog>()
                .Where(l => l.Kart == kart)
                .OrderBy(l => l.LastChanged).Desc.Future();
            
            var reports = _nhSession.QueryOver<KartReport>()
                .Where(r => r.Kart == kart)
                .OrderBy(r => r.WhenReported).Desc.Future();

            // Enumerating the first future runs the queued batch. The per-query descending order
            // does not decide the final order, because the merged list is sorted again below.
            var cl = componentLogs.ToList();
            var sl = logs.ToList();
            var r = reports.ToList();
            
            // Each prefix keeps ids from different tables apart: service log 7 becomes "S7" and
            // component log 7 becomes "C7". Hours are truncated, so 12.9 hours gives 12. Reports
            // carry empty Code and ChangeBy. OrderByDescending is a stable sort, so entries with
            // equal times stay in service, component, report order.
            return Success(new GetKartMaintenanceHistoryArgs.Response
            {
                History = sl.Select(l => new KartMaintenanceHistoryItemInfo
                    {
                        ItemId = $"S{l.Id}",
                        Code = l.ServiceItem.Code,
                        Description = l.ServiceItem.Description,
                        ServiceTime = l.LastChanged,
                        ChangeBy = l.ChangedBy,
                        Type = KartMaintenanceHistoryType.KartMaintenanceHistoryService,
                        ServiceIntervalType = (ServiceIntervalTypeInfo?)l.ServiceItem.ServiceIntervalType,
                        LapsAtLastChange = l.LapsAtLastChange,
                        HoursRunAtLastChange = (int)l.RunTimeAtLastChange.TotalHours
                    })
                    .Concat(cl.Select(l => new KartMaintenanceHistoryItemInfo
                        {
                            ItemId = $"C{l.Id}",
                            Code = l.Component.Code,
                            Description = l.Component.Description,
                            ServiceTime = l.LastChanged,
                            ChangeBy = l.ChangedBy,
                            Type = KartMaintenanceHistoryType.KartMaintenanceHistoryComponent
                        }))
                    .Concat(r.Select(l => new KartMaintenanceHistoryItemInfo
                    {
                        ItemId = $"R{l.Id}",
                        Code = "",
                        Description = l.Notes,
                        ChangeBy = "",
                        ServiceTime = l.WhenReported,
                        Type = KartMaintenanceHistoryType.KartMaintenanceHistoryReport
                    }))
                    .OrderByDescending(x => x.ServiceTime)
                    .ToArray()
            });
            
            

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
