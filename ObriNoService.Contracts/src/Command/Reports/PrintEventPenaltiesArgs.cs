namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the event penalties report.
	/// </summary>
    public class PrintEventPenaltiesArgs : PrintCommandArgsBase<PrintEventPenaltiesArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTEVTPNTLY";

		/// <summary>Gets or sets the identifier of the event to print results for.</summary>
		public int EventId { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintEventPenaltiesArgs"/> class.</summary>
		public PrintEventPenaltiesArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintEventPenaltiesArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTEVTPNTLY. The report covers only the single event given by
                // EventId.
                get { return PrintEventPenaltiesArgs.Command; }
            }
        }
    }
}
