/*
 * Request carrying only a SessionId, with a Response that inherits the base success, error and
 * timing fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class ClearSessionGridArgs : CommandArgsBase<ClearSessionGridArgs.Response>
    {
        public static readonly string Command = "CLRSESGRD";

        public int SessionId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
