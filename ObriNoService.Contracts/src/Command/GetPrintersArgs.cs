/*
 * Asks for the printer list and takes no inputs. Its Response reports the same command code
 * through CommandId and returns an array of PrinterInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetPrintersArgs : CommandArgsBase<GetPrintersArgs.Response>
    {
        public static readonly string Command = "GETPRTS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public PrinterInfo[] Printers { get; set; }
        }
    }
}
