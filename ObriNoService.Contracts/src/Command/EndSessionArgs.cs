/*
 * Request carrying only a SessionId; the Response reports Command and the inherited success, error
 * and timing fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class EndSessionArgs : CommandArgsBase<EndSessionArgs.Response>
    {
        public static readonly string Command = "END";

        public int SessionId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
