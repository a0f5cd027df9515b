namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints out the race start report.
	/// </summary>
    public class PrintRaceStartReportArgs : PrintCommandArgsBase<PrintRaceStartReportArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTSESSTRT";

		/// <summary>Gets or sets the identifier of the session to print the race start report for.</summary>
		public int SessionId { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintRaceStartReportArgs"/> class.</summary>
		public PrintRaceStartReportArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintRaceStartReportArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTSESSTRT. Unlike most session reports, this one takes a single
                // SessionId rather than an array.
                get { return PrintRaceStartReportArgs.Command; }
            }
        }
    }
}
