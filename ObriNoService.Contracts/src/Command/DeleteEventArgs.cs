/*
 * Request carrying only an EventId; the Response reports success, error and server time from its
 * base.
 */
namespace ObriNoService.Contracts.Command
{
    public class DeleteEventArgs : CommandArgsBase<DeleteEventArgs.Response>
    {
        public static readonly string Command = "DELEVT";

        public int EventId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
