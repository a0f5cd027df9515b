/*
 * Request carrying a single PrinterId; the Response returns only success, error text and elapsed
 * server time.
 */
namespace ObriNoService.Contracts.Command
{
    public class DeletePrinterArgs : CommandArgsBase<DeletePrinterArgs.Response>
    {
        public static readonly string Command = "DELPRT";

        public int PrinterId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
