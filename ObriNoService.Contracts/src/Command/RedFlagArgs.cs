/*
 * Raises a red flag for one session. The reply holds only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class RedFlagArgs : CommandArgsBase<RedFlagArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "REDFLG";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
