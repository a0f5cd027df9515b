namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the merge result report.
	/// </summary>
	public class PrintMergeResultArgs : PrintCommandArgsBase<PrintMergeResultArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTMRGRES";

		/// <summary>Gets or sets the identifier for the championship round to report the merge for.</summary>
		public int MergeId { get; set; }

		/// <summary>Gets or sets the event identifier to print the merge against.</summary>
		public int EventId { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to show the percentage difference.</summary>
		public bool ShowPercentageDiff { get; set; }

		/// <summary>Gets or sets the percentage cutoff when showing the merge percentage difference.</summary>
		/// <remarks>For example 107 means that any competitor that is 107% or slower than the fastest competitor will be included.</remarks>
		public int PercentageDiffCutoff { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintMergeResultArgs" /> class.</summary>
		public PrintMergeResultArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintMergeResultArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTMRGRES. PercentageDiffCutoff is a whole percentage of the fastest
                // competitor, so 107 against a 60.000 second fastest time places the cut at 64.200
                // seconds.
                get { return PrintMergeResultArgs.Command; }
            }
        }
	}
}
