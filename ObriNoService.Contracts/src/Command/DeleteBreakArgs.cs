/*
 * Request naming a break by BreakId together with its EventId; the Response carries only the
 * inherited base fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class DeleteBreakArgs : CommandArgsBase<DeleteBreakArgs.Response>
    {
        public static readonly string Command = "DELBRK";

        public int EventId { get; set; }
        public int BreakId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
