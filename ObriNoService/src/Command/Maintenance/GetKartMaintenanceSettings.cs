/*
 * Declares the settings-read command by binding its args, response and impl types and naming it
 * from the contract constant.
 */
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Dto.Maintenance;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command.Maintenance
{
    public class GetKartMaintenanceSettings : CommandBase<GetKartMaintenanceSettingsArgs, GetKartMaintenanceSettingsArgs.Response, GetKartMaintenanceSettingsImpl>
    {
        public override string Name => GetKartMaintenanceSettingsArgs.Command;
    }
}
