namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the bumper non-compliance report.
	/// </summary>
	public class PrintBumperNonComplianceArgs : PrintCommandArgsBase<PrintBumperNonComplianceArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTBPNC";

		/// <summary>Gets or sets the identifiers for the sessions.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintBumperNonComplianceArgs" /> class.</summary>
		public PrintBumperNonComplianceArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintBumperNonComplianceArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTBPNC. Any produced files come back through the ReportFiles array
                // inherited from PrintCommandResponse; this class adds nothing beyond the
                // identifier.
                get { return PrintBumperNonComplianceArgs.Command; }
            }
        }
	}
}
