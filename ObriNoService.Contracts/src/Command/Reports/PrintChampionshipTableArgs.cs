namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the championship table.
	/// </summary>
	public class PrintChampionshipTableArgs : PrintCommandArgsBase<PrintChampionshipTableArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTCHAMPTBL";

		/// <summary>Gets or sets the identifier for the championship.</summary>
		public int ChampionshipId { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to hide additional information and only print the primary columns for the table.</summary>
		public bool PrintSummary { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintChampionshipTableArgs" /> class.</summary>
		public PrintChampionshipTableArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintChampionshipTableArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTCHAMPTBL. Both the summary and the full table come back under
                // this same identifier, so the response does not say which was chosen.
                get { return PrintChampionshipTableArgs.Command; }
            }
        }
	}
}
