namespace ObriNoService.Contracts.Command.Reports
{
	using ObriNo.Core.Enums;

	/// <summary>
	/// Prints the session grid report.
	/// </summary>
	public class PrintGridArgs : PrintCommandArgsBase<PrintGridArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTGRID";

		/// <summary>Gets or sets the identifiers for the sessions.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Gets or sets the format of the report to generate.</summary>
		public GridReportFormat Format { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintGridArgs" /> class.</summary>
		public PrintGridArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintGridArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTGRID. The chosen GridReportFormat applies to every session in
                // SessionIds.
                get { return PrintGridArgs.Command; }
            }
        }
	}
}
