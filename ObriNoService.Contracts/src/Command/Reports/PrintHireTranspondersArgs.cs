namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the hire transponders report.
	/// </summary>
    public class PrintHireTranspondersArgs : PrintCommandArgsBase<PrintHireTranspondersArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTHIRETXPS";

		/// <summary>Initialises a new instance of the <see cref="PrintHireTranspondersArgs"/> class.</summary>
		public PrintHireTranspondersArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintHireTranspondersArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTHIRETXPS. The request carries only the output and printer
                // settings from the base class, so the report takes no filter.
                get { return PrintHireTranspondersArgs.Command; }
            }
        }
    }
}
