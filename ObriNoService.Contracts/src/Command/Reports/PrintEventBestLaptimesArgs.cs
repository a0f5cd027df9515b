namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the event best laptimes report.
	/// </summary>
    public class PrintEventBestLaptimesArgs : PrintCommandArgsBase<PrintEventBestLaptimesArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTEVTBLPS";

		/// <summary>Gets or sets the identifier for the event.</summary>
		public int EventId { get; set; }

		/// <summary>Gets or sets a value indicating whether or not to restrict the results to only included sessions that were observed as being an official session.</summary>
		public bool RestrictToOfficialSessions { get; set; }

		/// <summary>Gets or sets the maximum number of results to print for a class.</summary>
		public int MaxToPrintPerClass { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintEventBestLaptimesArgs"/> class.</summary>
		public PrintEventBestLaptimesArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintEventBestLaptimesArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTEVTBLPS. MaxToPrintPerClass limits each class separately, so for
                // example a value of 3 with four classes can print up to 12 rows.
                get { return PrintEventBestLaptimesArgs.Command; }
            }
        }
    }
}
