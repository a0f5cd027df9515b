/*
 * Request naming one passing by a long PassingId within a SessionId; the Response adds no fields
 * to the base.
 */
namespace ObriNoService.Contracts.Command
{
    public class DeletePassingArgs : CommandArgsBase<DeletePassingArgs.Response>
    {
        public static readonly string Command = "DELPASNG";

        public int SessionId { get; set; }
        public long PassingId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
