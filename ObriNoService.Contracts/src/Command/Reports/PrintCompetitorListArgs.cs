namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints a competitor list report.
	/// </summary>
    public class PrintCompetitorListArgs : PrintCommandArgsBase<PrintCompetitorListArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTCMPTS";

		/// <summary>Gets or sets the event that should be reported.</summary>
		public int EventId { get; set; }

		/// <summary>Gets or sets a collection of class identifiers to restrict the report to.  If not set then all classes will be reported.</summary>
		public int[] Classes { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to only report competitors that are considered novice drivers.</summary>
		public bool NovicesOnly { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to only report competitors whose transponders are unmatched.</summary>
		public bool UnmatchedTranspondersOnly { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to only report competitors that are considered members.</summary>
		public bool MembersOnly { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to only report competitors that have had rental transponders hired for them.</summary>
		public bool HireTranspondersOnly { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintCompetitorListArgs"/> class.</summary>
		public PrintCompetitorListArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintCompetitorListArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>
            /// Paired with PRTCMPTS. The filter flags on the request are separate booleans, so
            /// setting several of them restricts the report to competitors matching all of them.
            /// </summary>
            public override string CommandId
            {
                // The same identifier as the request, so the caller can match this response to the
                // PRTCMPTS command.
                get { return PrintCompetitorListArgs.Command; }
            }
        }
    }
}
