/*
 * Asks for one printer by PrinterId. The nested Response shares the command code through CommandId
 * and returns that printer as PrinterInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetPrinterArgs : CommandArgsBase<GetPrinterArgs.Response>
    {
        public int PrinterId { get; set; }
        public static readonly string Command = "GETPRT";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public PrinterInfo Printer { get; set; }
        }
    }
}
