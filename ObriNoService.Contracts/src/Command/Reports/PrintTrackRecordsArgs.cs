namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// Prints the track records report.
	/// </summary>
	public class PrintTrackRecordsArgs : PrintCommandArgsBase<PrintTrackRecordsArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "PRTTRKRCDS";

		/// <summary>Gets or sets a collection of zero or more track identifiers to report the records for.</summary>
		/// <remarks>If no tracks are specified then all tracks are included.</remarks>
		public int[] TrackIds { get; set; }

		/// <summary>Initialises a new instance of the <see cref="PrintTrackRecordsArgs" /> class.</summary>
		public PrintTrackRecordsArgs()
        {
        }

        /// <summary>Contains all the information returned in response to a call on the <see cref="PrintTrackRecordsArgs"/> command.</summary>
        public class Response : PrintCommandResponse
        {
            /// <summary>Gets the command identifier of the command that issued this response.</summary>
            public override string CommandId
            {
                // Paired with PRTTRKRCDS. An empty TrackIds selects every track, so passing no
                // tracks widens the report rather than producing an empty one.
                get { return PrintTrackRecordsArgs.Command; }
            }
        }
	}
}
