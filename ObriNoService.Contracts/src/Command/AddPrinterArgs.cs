namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Creates a printer entry; the reply carries the new printer id.
    /// </summary>
    public class AddPrinterArgs : CommandArgsBase<AddPrinterArgs.Response>
    {
        public static readonly string Command = "ADDPRT";

        public string FriendlyName { get; set; }

        public string PrinterName { get; set; }

        public int NumberOfResults { get; set; }

        public int NumberOfGrids { get; set; }

        public bool IsDefault { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public int? PrinterId { get; set; }
        }
    }
}
