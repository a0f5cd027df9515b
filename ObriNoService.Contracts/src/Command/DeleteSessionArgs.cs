/*
 * Request naming a session by SessionId together with its EventId; the Response adds nothing
 * beyond the base fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class DeleteSessionArgs : CommandArgsBase<DeleteSessionArgs.Response>
    {
        public static readonly string Command = "DELSES";

        public int EventId { get; set; }
        public int SessionId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
