/*
 * Updates one kart maintenance setting, FuelLapsPerTank. The request carries no kart or event id,
 * so no id limits where the setting applies.
 */
namespace ObriNoService.Contracts.Command
{
    public class UpdateKartMaintenanceSettingsArgs : CommandArgsBase<UpdateKartMaintenanceSettingsArgs.Response>
    {
        public int FuelLapsPerTank { get; set; }

        public static readonly string Command = "UPDKRTMNTSET";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateKartMaintenanceSettingsArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
