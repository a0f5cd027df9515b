namespace ObriNoService.Contracts.Command.Maintenance
{
	using ObriNoService.Contracts.Dto.Maintenance;

	/// <summary>
	/// Gets all the kart maintenance settings that administrators can change.
	/// </summary>
    public class GetKartMaintenanceSettingsArgs : CommandArgsBase<GetKartMaintenanceSettingsArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETKRTMNTSET";

		/// <summary>Initialises a new instance of the <see cref="GetKartMaintenanceSettingsArgs"/> class.</summary>
		public GetKartMaintenanceSettingsArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetKartMaintenanceSettingsArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with GETKRTMNTSET. Gathers the fuel, component and service item settings
				// into one response.
				get { return GetKartMaintenanceSettingsArgs.Command; }
			}

			/// <summary>Gets the fuel laps per tank.</summary>
			public int FuelLapsPerTank { get; set; }

			/// <summary>Gets the components.</summary>
			public KartComponentInfo[] Components { get; set; }

			/// <summary>Gets the service items.</summary>
			public ServiceItemInfo[] ServiceItems { get; set; }
		}
	}
}
