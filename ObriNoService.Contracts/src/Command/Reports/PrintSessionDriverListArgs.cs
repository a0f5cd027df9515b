namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the session driver list report.
	/// </summary>
    public class PrintSessionDriverListArgs : PrintCommandArgsBase<PrintSessionDriverListArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTSESDL";

		/// <summary>Gets or sets a collection of specific session identifiers to include in the report.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintSessionDriverListArgs"/> class.</summary>
		public PrintSessionDriverListArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintSessionDriverListArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTSESDL. SessionIds allows driver lists for several sessions in one
                // request.
                get { return PrintSessionDriverListArgs.Command; }
            }
        }
    }
}
