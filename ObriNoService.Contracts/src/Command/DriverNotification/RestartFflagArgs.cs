/*
 * A parameterless command whose reply carries only the base response fields and a CommandId that
 * returns this class's static Command string.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class RestartFflagArgs : CommandArgsBase<RestartFflagArgs.Response>
    {
        public static readonly string Command = "NOT_RSTEFLG";



        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return RestartFflagArgs.Command; }
            }
        }
    }
}
