namespace ObriNoService.Contracts.Command.Reports
{
	using ObriNo.Core.Enums;

	/// <summary>
	/// Prints the overall competitor result report.
	/// </summary>
    public class PrintCompetitorResultArgs : PrintCommandArgsBase<PrintCompetitorResultArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTCOMPRES";

		/// <summary>Gets or sets the event identifier to restrict sessions for.</summary>
		/// <remarks>If not specified then sessions from any scheduled event are considered.</remarks>
		public int EventId { get; set; }

		/// <summary>Gets or sets a collection of specific session identifiers to restrict to.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Gets or sets a collection of specific event competitor identifiers to restrict to.</summary>
		public int[] EventCompetitorIds { get; set; }

		/// <summary>Gets or sets a collection of specific race competitor identifiers to restrict to.</summary>
		public int[] RaceCompetitorIds { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to hide sector times.</summary>
		public bool HideSectorTimes { get; set; }

		/// <summary>Gets or sets how the results will be ordered.</summary>
		public CompetitorResultSort SortOrder { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintCompetitorResultArgs"/> class.</summary>
		public PrintCompetitorResultArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintCompetitorResultArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTCOMPRES. EventId is an int, so leaving it unspecified means
                // sending zero, which the remarks above treat as allowing sessions from any
                // scheduled event.
                get { return PrintCompetitorResultArgs.Command; }
            }
        }
    }
}
