/*
 * Request carrying only a SessionId; the Response returns the inherited success, error text and
 * elapsed server time.
 */
namespace ObriNoService.Contracts.Command
{
    public class EndYellowFlagArgs : CommandArgsBase<EndYellowFlagArgs.Response>
    {
        public static readonly string Command = "ENDYLWFLG";

        public int SessionId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
