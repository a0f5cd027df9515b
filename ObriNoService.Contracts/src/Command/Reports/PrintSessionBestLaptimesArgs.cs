namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the session best laptimes report.
	/// </summary>
    public class PrintSessionBestLaptimesArgs : PrintCommandArgsBase<PrintSessionBestLaptimesArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTSESBSTLT";

		/// <summary>Gets or sets a collection of specific session identifiers to include in the report.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintSessionBestLaptimesArgs"/> class.</summary>
		public PrintSessionBestLaptimesArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintSessionBestLaptimesArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTSESBSTLT. SessionIds allows several sessions in one request.
                get { return PrintSessionBestLaptimesArgs.Command; }
            }
        }
    }
}
