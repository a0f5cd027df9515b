namespace ObriNoService.Contracts.Command.Reports
{
	using ObriNo.Core.Enums;

	/// <summary>
	/// Prints the session restart order report.
	/// </summary>
    public class PrintRestartOrderArgs : PrintCommandArgsBase<PrintRestartOrderArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTRSTODR";

		/// <summary>Gets or sets the identifier for the session.</summary>
		public int SessionId { get; set; }

		/// <summary>Gets or sets the format of the report to generate.</summary>
		public GridReportFormat Format { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintRestartOrderArgs" /> class.</summary>
		public PrintRestartOrderArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintRestartOrderArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTRSTODR. This report takes a single SessionId, whereas
                // PrintGridArgs accepts several sessions with the same GridReportFormat.
                get { return PrintRestartOrderArgs.Command; }
            }
        }
	}
}
