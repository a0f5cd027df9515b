namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the event leaderboard report.
	/// </summary>
    public class PrintLeaderboardArgs : PrintCommandArgsBase<PrintLeaderboardArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTLDRBDY";

		/// <summary>Gets or sets the identifier of the event to print results for.</summary>
		public int EventId { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintLeaderboardArgs"/> class.</summary>
		public PrintLeaderboardArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintLeaderboardArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTLDRBDY. The leaderboard covers only the single event given by
                // EventId.
                get { return PrintLeaderboardArgs.Command; }
            }
        }
    }
}
