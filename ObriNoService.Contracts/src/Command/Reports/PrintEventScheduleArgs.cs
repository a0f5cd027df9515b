namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the event schedule report.
	/// </summary>
    public class PrintEventScheduleArgs : PrintCommandArgsBase<PrintEventScheduleArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTEVTSCHD";

		/// <summary>Gets or sets the identifier of the event to print the schedule for.</summary>
		public int EventId { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintEventScheduleArgs"/> class.</summary>
		public PrintEventScheduleArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintEventScheduleArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTEVTSCHD. The schedule covers only the single event given by
                // EventId.
                get { return PrintEventScheduleArgs.Command; }
            }
        }
    }
}
