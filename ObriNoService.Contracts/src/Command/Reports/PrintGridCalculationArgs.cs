namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the session grid calculation report.
	/// </summary>
	public class PrintGridCalculationArgs : PrintCommandArgsBase<PrintGridCalculationArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTGRIDCALC";

		/// <summary>Gets or sets the identifiers for the sessions.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintGridCalculationArgs" /> class.</summary>
		public PrintGridCalculationArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintGridCalculationArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTGRIDCALC. SessionIds allows several sessions to be covered in one
                // request.
                get { return PrintGridCalculationArgs.Command; }
            }
        }
	}
}
