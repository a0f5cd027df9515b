namespace ObriNoService.Contracts.Command.Maintenance
{
	using System;

	using ObriNoService.Contracts.Dto.Maintenance;

	/// <summary>
	/// Gets all the kart maintenance information screen items.
	/// </summary>
    public class GetKartMaintenanceInfoArgs : CommandArgsBase<GetKartMaintenanceInfoArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETKRTMNTINF";

		/// <summary>Gets or sets the kart identifier that should be reported information about.</summary>
		public int KartId { get; set; }

		/// <summary>Gets or sets the start time of the period that the data should be reported for.</summary>
		/// <remarks>If FromDate is null then all data is to be considered.</remarks>
		public DateTime? FromDate { get; set; }

		/// <summary>Gets or sets the end time of the period that the data should be reported for.</summary>
		public DateTime ToDate { get; set; }

		/// <summary>Initialises a new instance of the <see cref="GetKartMaintenanceInfoArgs"/> class.</summary>
		public GetKartMaintenanceInfoArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetKartMaintenanceInfoArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with GETKRTMNTINF. ToDate is not nullable, so only the start of the
				// period can be left open.
				get { return GetKartMaintenanceInfoArgs.Command; }
			}

			/// <summary>Gets the time the kart checks were last recorded.</summary>
			public DateTime LastSafetyCheckTime { get; set; }

			/// <summary>Gets the total laps.</summary>
			public int TotalLaps { get; set; }

			/// <summary>Gets the total minutes.</summary>
			public int TotalMinutes { get; set; }

			/// <summary>Gets the fuel laps left.</summary>
			public int FuelLapsLeft { get; set; }

			/// <summary>Gets the fuel percentage.</summary>
			public int FuelPercentage { get; set; }

			/// <summary>
			/// The service item logs for the kart within the requested period.
			/// </summary>
			public KartServiceItemLogInfo[] ServiceItems { get; set; }

			/// <summary>
			/// The component logs for the kart within the requested period.
			/// </summary>
			public KartComponentLogInfo[] Components { get; set; }
		}
	}
}
