namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the kart list report.
	/// </summary>
    public class PrintKartListArgs : PrintCommandArgsBase<PrintKartListArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTKRTLST";

		/// <summary>Gets or sets a value indicating whether or not to restrict the report only to karts that have previously been archived.</summary>
		public bool ShowArchived { get; set; }

        /// <summary>Initialises a new instance of the <see cref="PrintKartListArgs" /> class.</summary>
        public PrintKartListArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintKartListArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTKRTLST. With ShowArchived false the list holds no archived karts;
                // with true it holds only archived ones, so the two cannot be combined in one
                // request.
                get { return PrintKartListArgs.Command; }
            }
        }
    }
}
