namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the notifications report.
	/// </summary>
    public class PrintNotificationsReportArgs : PrintCommandArgsBase<PrintNotificationsReportArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTNOTRPT";

		/// <summary>Gets or sets the identifier of the event you wish to print notifications for.</summary>
		public int EventId { get; set; }

		/// <summary>Gets or sets an optional collection of session identifiers to restrict the notifications report to.</summary>
		public int[] SessionIds { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintNotificationsReportArgs"/> class.</summary>
		public PrintNotificationsReportArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintNotificationsReportArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTNOTRPT. When SessionIds is given, the report is restricted to
                // those sessions within the event named by EventId.
                get { return PrintNotificationsReportArgs.Command; }
            }
        }
    }
}
