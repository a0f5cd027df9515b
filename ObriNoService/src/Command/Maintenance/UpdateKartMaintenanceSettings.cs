/*
 * Stores the single kart maintenance settings record, kept under the fixed id 1, and sets its fuel
 * laps per tank from the request. The Impl creates the record if it does not exist yet and
 * otherwise updates it in place, all in one transaction. It sends no notification.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;
using NHibernate;

namespace ObriNoService.Command.Maintenance
{
    public class UpdateKartMaintenanceSettings : CommandBase< UpdateKartMaintenanceSettingsArgs, UpdateKartMaintenanceSettingsArgs.Response, UpdateKartMaintenanceSettingsImpl>
    {
        public override string Name => UpdateKartMaintenanceSettingsArgs.Command;
    }

    public class UpdateKartMaintenanceSettingsImpl : CommandImplBase<UpdateKartMaintenanceSettingsArgs, UpdateKartMaintenanceSettingsArgs.Response>
    {
        private readonly ISession _nhSession;

        public UpdateKartMaintenanceSettingsImpl(ISession nhSession) 
        {
            _nhSession = nhSession;
        }

        public override UpdateKartMaintenanceSettingsArgs.Response Execute(UpdateKartMaintenanceSettingsArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // Id 1 is the only settings row this command reads or writes.
                var settings = _nhSession.Get<KartMaintenanceSettings>(1);
                if (settings == null)
                {
                    _nhSession.Save(new KartMaintenanceSettings
                    {
                        Id = 1,
                        FuelLapsPerTank = args.FuelLapsPerTank
                    });
                }
                else
                {
                    // The loaded entity is tracked by the session, so the commit persists this
                    // change without an explicit save.
                    settings.FuelLapsPerTank = args.FuelLapsPerTank;
                }
                tx.Commit();
            }

            return Success(new UpdateKartMaintenanceSettingsArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
