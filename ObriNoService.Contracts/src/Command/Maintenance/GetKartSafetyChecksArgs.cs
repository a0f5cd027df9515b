namespace ObriNoService.Contracts.Command.Maintenance
{
	using ObriNoService.Contracts.Dto.Maintenance;

	/// <summary>
	/// Gets the last time the kart safety checks were recorded for all karts.
	/// </summary>
    public class GetKartSafetyChecksArgs : CommandArgsBase<GetKartSafetyChecksArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETKTSFTYCHKS";

		/// <summary>Initialises a new instance of the <see cref="GetKartSafetyChecksArgs"/> class.</summary>
		public GetKartSafetyChecksArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetKartSafetyChecksArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with GETKTSFTYCHKS. The response holds one entry per kart giving its last
				// recorded check.
				get { return GetKartSafetyChecksArgs.Command; }
			}

			/// <summary>Gets the safety checks.</summary>
			public KartSafetyCheckInfo[] SafetyChecks { get; set; }
		}
	}
}
