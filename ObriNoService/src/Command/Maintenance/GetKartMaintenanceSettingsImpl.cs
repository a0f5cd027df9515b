/*
 * Gathers kart maintenance configuration for a client: every kart component, every service item
 * and the fuel laps per tank. These come from a read-only session that this class disposes.
 */
using System.Linq;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command.Maintenance
{
    public class GetKartMaintenanceSettingsImpl : CommandImplBase<GetKartMaintenanceSettingsArgs, GetKartMaintenanceSettingsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetKartMaintenanceSettingsImpl(
            IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetKartMaintenanceSettingsArgs.Response Execute(GetKartMaintenanceSettingsArgs args)
        {
            // Lists all rows with no filter or ordering, then maps each one to its info DTO in
            // memory.
            var components = _nhSession.QueryOver<KartComponent>().List()
                .Select(t => t.ToKartComponentInfo())
                .ToArray();
            var serviceItems = _nhSession.QueryOver<ServiceItem>().List()
                .Select(t=>t.ToServiceItemInfo())
                .ToArray();
            // The settings are kept as a single row read by key 1.
            var settings =
                _nhSession.Get<KartMaintenanceSettings>(1);

            // When that row is missing, FuelLapsPerTank comes back as 0 instead of failing.
            return Success(new GetKartMaintenanceSettingsArgs.Response
            {
                FuelLapsPerTank = settings?.FuelLapsPerTank ?? 0,
                Components = components,
                ServiceItems = serviceItems
            });
        }

        /// <summary>
        /// The injected read-only session belongs to this instance and is disposed with it.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
