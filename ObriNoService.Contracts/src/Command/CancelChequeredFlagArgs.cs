/*
 * Request carrying only a SessionId; its Response reports success, error text and elapsed server
 * time inherited from the base.
 */
namespace ObriNoService.Contracts.Command
{
    public class CancelChequeredFlagArgs : CommandArgsBase<CancelChequeredFlagArgs.Response>
    {
        public static readonly string Command = "CANCQDFLG";

        public int SessionId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
