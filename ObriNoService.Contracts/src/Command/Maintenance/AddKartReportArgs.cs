namespace ObriNoService.Contracts.Command.Maintenance
{
	/// <summary>
	/// Adds a new kart report.
	/// </summary>
    public class AddKartReportArgs : CommandArgsBase<AddKartReportArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "ADDKTRPT";

		/// <summary>Gets or sets the identifier of the kart the report is for.</summary>
		public int KartId { get; set; }

		/// <summary>Gets or sets the free text that describes the problem.</summary>
		public string Text { get; set; }

		/// <summary>Initialises a new instance of the <see cref="AddKartReportArgs"/> class.</summary>
		public AddKartReportArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="AddKartReportArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with ADDKTRPT. Unlike adding a component or service item, this response
				// returns no identifier for the new report.
				get { return AddKartReportArgs.Command; }
			}
		}
	}
}
