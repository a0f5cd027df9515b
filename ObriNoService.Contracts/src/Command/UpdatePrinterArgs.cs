namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Change details about a printer
    /// </summary>
    public class UpdatePrinterArgs : CommandArgsBase<UpdatePrinterArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdatePrinter command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDPRT";

        /// <summary>
        /// The integer ID of the printer being updated.
        /// </summary>
        /// 
        public int PrinterId { get; set; }

        /// <summary>
        /// Name of the printer as it will be shown in dropdowns and lists within the software interfaces.
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// Print queue name of the printer as used within Windows.
        /// </summary>
        public string PrinterName { get; set; }

        /// <summary>
        /// Number of result reports that are supported on this printer
        /// </summary>
        public int NumberOfResults { get; set; }

        /// <summary>
        /// Number of grid reports that are supported on this print
        /// </summary>
        public int NumberOfGrids { get; set; }

        /// <summary>
        /// The default printer will be automatically selected in dropdown lists in the softwarer.
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a UpdatePrinter command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdatePrinter command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
