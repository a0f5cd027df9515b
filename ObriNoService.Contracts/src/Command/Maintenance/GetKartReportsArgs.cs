namespace ObriNoService.Contracts.Command.Maintenance
{
	using ObriNoService.Contracts.Dto.Maintenance;

	/// <summary>
	/// Gets information about all the reports reported for all the karts.
	/// </summary>
	public class GetKartReportsArgs : CommandArgsBase<GetKartReportsArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETKTRPTS";

		/// <summary>Gets or sets a value indicating whether or not the return reports should include ones that have previously been acknowledged under the Show All Kart Reports system configuration setting.</summary>
		public bool ShowAcknowledged { get; set; }

		/// <summary>Initialises a new instance of the <see cref="GetKartReportsArgs"/> class.</summary>
		public GetKartReportsArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetKartReportsArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with GETKTRPTS. Acknowledged reports appear only when ShowAcknowledged is
				// true.
				get { return GetKartReportsArgs.Command; }
			}

			/// <summary>Gets the reports.</summary>
			public KartReportInfo[] Reports { get; set; }
		}
	}
}
