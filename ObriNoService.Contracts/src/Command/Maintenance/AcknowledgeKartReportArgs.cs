namespace ObriNoService.Contracts.Command.Maintenance
{
	/// <summary>
	/// Acknowledges an existing kart report so managers can see it has been seen.
	/// </summary>
    public class AcknowledgeKartReportArgs : CommandArgsBase<AcknowledgeKartReportArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "ACKKTRPT";

		/// <summary>Gets or sets the identifier of the kart the report is for.</summary>
		public int KartId { get; set; }

		/// <summary>Gets or sets the identifier of the report to acknowledge.</summary>
		public int KartReportId { get; set; }

		/// <summary>Initialises a new instance of the <see cref="AcknowledgeKartReportArgs"/> class.</summary>
        public AcknowledgeKartReportArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="AcknowledgeKartReportArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with ACKKTRPT. Both KartId and KartReportId are sent on the request; the
				// response returns nothing further.
				get { return AcknowledgeKartReportArgs.Command; }
			}
		}
	}
}
