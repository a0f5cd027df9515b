namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the kart detail report.
	/// </summary>
    public class PrintKartDetailReportArgs : PrintCommandArgsBase<PrintKartDetailReportArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTKTDTL";

		/// <summary>Gets or sets the identifier of the kart to print the details for.</summary>
		public int KartId { get; set; }

        /// <summary>Initialises a new instance of the <see cref="PrintKartDetailReportArgs" /> class.</summary>
        public PrintKartDetailReportArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintKartDetailReportArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTKTDTL. The report covers only the single kart given by KartId.
                get { return PrintKartDetailReportArgs.Command; }
            }
        }
    }
}
