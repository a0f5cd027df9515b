namespace ObriNoService.Contracts.Command.Maintenance
{
	using ObriNoService.Contracts.Dto.Maintenance;

	/// <summary>
	/// Gets all the kart maintenance history for a specific kart.
	/// </summary>
    public class GetKartMaintenanceHistoryArgs : CommandArgsBase<GetKartMaintenanceHistoryArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETKRTMNTHST";

		/// <summary>Gets or sets the kart identifier that should be reported information about.</summary>
		public int KartId { get; set; }

		/// <summary>Initialises a new instance of the <see cref="GetKartMaintenanceHistoryArgs"/> class.</summary>
		public GetKartMaintenanceHistoryArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetKartMaintenanceHistoryArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with GETKRTMNTHST. The history covers only the single kart given by
				// KartId.
				get { return GetKartMaintenanceHistoryArgs.Command; }
			}

			/// <summary>Gets the history.</summary>
			public KartMaintenanceHistoryItemInfo[] History { get; set; }
		}
	}
}
