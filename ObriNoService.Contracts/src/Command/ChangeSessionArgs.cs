/*
 * Request holding an EventId and SessionId pair; both are zero when unset, and the Response adds
 * no fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class ChangeSessionArgs : CommandArgsBase<ChangeSessionArgs.Response>
    {
        public static readonly string Command = "CHGSES";

        public int EventId { get; set; }
        public int SessionId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
