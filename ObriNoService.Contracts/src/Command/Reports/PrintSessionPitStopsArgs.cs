namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the session pit stops report.
	/// </summary>
    public class PrintSessionPitStopsArgs : PrintCommandArgsBase<PrintSessionPitStopsArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTSESPS";

		/// <summary>Gets or sets a collection of specific session identifiers to include in the report.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintSessionPitStopsArgs"/> class.</summary>
		public PrintSessionPitStopsArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintSessionPitStopsArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTSESPS. SessionIds allows pit stops for several sessions in one
                // request.
                get { return PrintSessionPitStopsArgs.Command; }
            }
        }
    }
}
