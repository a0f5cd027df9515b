/*
 * A request naming a DisplaySize string, the same kind of value CheckEflagVersionArgs returns,
 * with a reply that holds only the base fields.
 */
namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class UpdateEflagArgs : CommandArgsBase<UpdateEflagArgs.Response>
    {
        public static readonly string Command = "NOT_UPDEFLG";

        public string DisplaySize { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return UpdateEflagArgs.Command; }
            }
        }
    }
}
