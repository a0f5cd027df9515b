namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the session lap chart report.
	/// </summary>
	public class PrintLapChartArgs : PrintCommandArgsBase<PrintLapChartArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTLAPCHRT";

		/// <summary>Gets or sets the identifiers for the sessions.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintLapChartArgs" /> class.</summary>
		public PrintLapChartArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintLapChartArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTLAPCHRT. SessionIds allows lap charts for several sessions in one
                // request.
                get { return PrintLapChartArgs.Command; }
            }
        }
	}
}
