/*
 * Asks for the system's printers. Unlike the GetPrintersArgs reply, this one returns bare printer
 * names as strings rather than PrinterInfo.
 */
namespace ObriNoService.Contracts.Command
{
    public class GetSystemPrintersArgs : CommandArgsBase<GetSystemPrintersArgs.Response>
    {
        public static readonly string Command = "GETSYSPRTS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public string[] Printers { get; set; }
        }
    }
}
