namespace ObriNoService.Contracts.Command.Maintenance
{
	using System;

	/// <summary>
	/// Records that a kart safety checks were performed for a kart.
	/// </summary>
    public class RecordKartSafetyChecksArgs : CommandArgsBase<RecordKartSafetyChecksArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "RCDKRTSCS";

		/// <summary>Gets or sets the identifiers of the karts that the checks were successfully performed for.</summary>
		public int[] KartIds { get; set; }

		/// <summary>Gets or sets the time that the safety checks were completed.</summary>
		public DateTime TimeChecksCompleted { get; set; }

		/// <summary>Gets or sets who was responsible for performing the checks on the kart.</summary>
		public string ChecksPerformedBy { get; set; }

		/// <summary>Initialises a new instance of the <see cref="RecordKartSafetyChecksArgs"/> class.</summary>
		public RecordKartSafetyChecksArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="RecordKartSafetyChecksArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with RCDKRTSCS. The same time and performer are recorded for every kart
				// in KartIds, so karts checked at different times need separate requests.
				get { return RecordKartSafetyChecksArgs.Command; }
			}
		}
	}
}
