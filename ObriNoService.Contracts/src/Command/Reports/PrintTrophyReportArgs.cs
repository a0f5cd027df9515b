namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the trophies report.
	/// </summary>
    public class PrintTrophyReportArgs : PrintCommandArgsBase<PrintTrophyReportArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTTROPHY";

		/// <summary>Gets or sets the event that should be reported.</summary>
		public int EventId { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to report best laptime trophies.</summary>
		public bool BestLapTrophies { get; set; }

		/// <summary>Gets or sets a collection of trophy class mappings.</summary>
		/// <remarks>One must be specific so that the system can know how many positions should be counted towards trophies.</remarks>
		public TrophyReportClassMap[] TrophyClassMap { get; set; }

        /// <summary>Initialises a new instance of the <see cref="PrintTrophyReportArgs" /> class.</summary>
        public PrintTrophyReportArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintTrophyReportArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTTROPHY. Each TrophyReportClassMap sets how many positions count
                // toward trophies; for example Trophies = 3 gives trophies for the top three of
                // that class.
                get { return PrintTrophyReportArgs.Command; }
            }
        }
    }

	/// <summary>
	/// Represents the class mapping in the trophies report.
	/// </summary>
	public class TrophyReportClassMap
	{
		/// <summary>Gets or sets the identifier of the class that this mapping relates to.</summary>
		public int ChampionshipId { get; set; }

		/// <summary>Gets or sets the number of trophies to print for the class in this event.</summary>
		public int Trophies { get; set; }
	}
}
