namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the formation analysis report.
	/// </summary>
	public class PrintFormationAnalysisArgs : PrintCommandArgsBase<PrintFormationAnalysisArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTFRMANYS";

		/// <summary>Gets or sets the identifiers for the sessions.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintFormationAnalysisArgs" /> class.</summary>
		public PrintFormationAnalysisArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintFormationAnalysisArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTFRMANYS. SessionIds allows several sessions to be analysed in one
                // request.
                get { return PrintFormationAnalysisArgs.Command; }
            }
        }
	}
}
