/*
 * Updates the auto-print interval for one session. The interval is a short, and this contract does
 * not state its unit.
 */
namespace ObriNoService.Contracts.Command
{
    public class UpdateAutoPrintSettingsArgs : CommandArgsBase<UpdateAutoPrintSettingsArgs.Response>
    {
        public int SessionId { get; set; }
        public short AutoPrintInterval { get; set; }

        public static readonly string Command = "UPDAUTOPRTSTGS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateAutoPrintSettingsArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
