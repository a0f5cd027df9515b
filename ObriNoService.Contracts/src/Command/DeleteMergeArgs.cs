/*
 * Request carrying a single MergeId; its Response echoes the Command identifier and inherits the
 * base result fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class DeleteMergeArgs : CommandArgsBase<DeleteMergeArgs.Response>
    {
        public static readonly string Command = "DELMERGE";

        public int MergeId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
