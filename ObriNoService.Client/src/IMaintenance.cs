/*
 * Declares kart maintenance calls covering service items with an interval type and interval, kart
 * components, safety checks, upcoming service items, acknowledgeable kart reports and mechanics.
 * Six observable streams announce mechanics, service items and kart components being added or
 * updated. A client holding these lists can therefore learn of changes as they are pushed.
 */
namespace ObriNoService.Client
{
    using System;
    using System.Threading.Tasks;

    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Command.Maintenance;
    using ObriNoService.Contracts.Dto.Maintenance;
    using ObriNoService.Contracts.Notification.Maintenance;
    using ObriNoService.Utils;

    public interface IMaintenance
    {
        IObservable<MechanicAdded> MechanicAdded { get; }
        IObservable<MechanicUpdated> MechanicUpdated { get; }
        IObservable<ServiceItemAdded> ServiceItemAdded { get; }
        IObservable<ServiceItemUpdated> ServiceItemUpdated { get; }
        IObservable<KartComponentAdded> KartComponentAdded { get; }
        IObservable<KartComponentUpdated> KartComponentUpdated { get; }

        /// <summary>
        /// interval carries no unit of its own; it is only meaningful together with intervalType.
        /// </summary>
        [WebSocketClientMethod]
        Task<AddServiceItemArgs.Response> AddServiceItem(string code, string description, ServiceIntervalTypeInfo intervalType, int interval);

        [WebSocketClientMethod]
        Task<UpdateServiceItemArgs.Response> UpdateServiceItem(int serviceItemId, string code, string description, ServiceIntervalTypeInfo intervalType, int interval);

        [WebSocketClientMethod]
        Task<AddKartComponentArgs.Response> AddKartComponent(string code, string description);

        [WebSocketClientMethod]
        Task<UpdateKartComponentArgs.Response> UpdateKartComponent(int componentId, string code, string description);

        [WebSocketClientMethod]
        Task<GetKartSafetyChecksArgs.Response> GetKartSafetyChecks();

        /// <summary>
        /// Records one completion time and one checker name for every kart id in the array in a
        /// single call.
        /// </summary>
        [WebSocketClientMethod]
        Task<RecordKartSafetyChecksArgs.Response> RecordSafetyChecks(int[] kartIds, DateTime timeChecksCompleted, string checksPerformedBy);

        [WebSocketClientMethod]
        Task<GetUpcomingServiceItemsArgs.Response> GetUpcomingServiceItems();

        [WebSocketClientMethod]
        Task<AddKartReportArgs.Response> AddKartReport(int kartId, string notes);

        /// <summary>
        /// The default of false is compiled into each caller, so changing it only affects callers
        /// once they are rebuilt.
        /// </summary>
        [WebSocketClientMethod]
        Task<GetKartReportsArgs.Response> GetKartReports(bool showAcknowledged = false);

        /// <summary>
        /// Acknowledging needs both the kart id and the report id.
        /// </summary>
        [WebSocketClientMethod]
        Task<AcknowledgeKartReportArgs.Response> AcknowledgeKartReport(int kartId, int kartReportId);

        [WebSocketClientMethod]
        Task<GetMechanicsArgs.Response> GetMechanics();

        [WebSocketClientMethod]
        Task<AddMechanicArgs.Response> AddMechanic(string name);

        /// <summary>
        /// The name and the archived flag are sent together, so archiving a mechanic also resends
        /// the mechanic's name.
        /// </summary>
        [WebSocketClientMethod]
        Task<UpdateMechanicArgs.Response> UpdateMechanic(int id, string name, bool archived);
    }
}
