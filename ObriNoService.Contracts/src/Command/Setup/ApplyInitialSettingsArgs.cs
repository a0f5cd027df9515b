namespace ObriNoService.Contracts.Command.Setup
{
	using ObriNo.Core.Enums;

	/// <summary>
	/// Applies all the setup options that are available on the first time JALNOTIA is started.
	/// </summary>
	/// <seealso cref="ObriNoService.Contracts.CommandArgsBase{ObriNoService.Contracts.Command.Setup.ApplyInitialSettingsArgs.Response}" />
    public class ApplyInitialSettingsArgs : CommandArgsBase<ApplyInitialSettingsArgs.Response>
    {
		/// <summary>Gets the command identifier.</summary>
		public static readonly string Command = "APPLYINISTNGS";

		/// <summary>
		/// Chooses whether the first-run setup prepares the service for competition use; it can be
		/// set together with UseForRental, as both are independent flags.
		/// </summary>
		public bool UseForCompetition { get; set; }

		/// <summary>
		/// Chooses whether the first-run setup prepares the service for rental use, independently
		/// of UseForCompetition.
		/// </summary>
		public bool UseForRental { get; set; }

		public string JalnotiaName { get; set; }

		public string JalnotiaLiveTimingSite { get; set; }

		public string JalnotiaResultsSite { get; set; }

		/// <summary>
		/// Held as a short, so the site identifier must fit between -32768 and 32767.
		/// </summary>
		public short JalnotiaResultSiteId { get; set; }

		public string JalnotiaResultsToken { get; set; }

		public string JalnotiaSite { get; set; }

		public string JalnotiaToken { get; set; }

		public string AmsName { get; set; }

		public string AmsLiveTimingSite { get; set; }

		public string AmsResultsSite { get; set; }

		/// <summary>
		/// Held as a short like JalnotiaResultSiteId, so the same range of -32768 to 32767 applies.
		/// </summary>
		public short AmsResultSiteId { get; set; }

		public string AmsResultsToken { get; set; }

		public string AmsToken { get; set; }

		public bool UseTxMap { get; set; }

		public KartAssignmentType KartAssignmentType { get; set; }

		/// <summary>Initialises a new instance of the <see cref="ApplyInitialSettingsArgs"/> class.</summary>
        public ApplyInitialSettingsArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="ApplyInitialSettingsArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Setup returns no data beyond the base response; the identifier ties it back to
				// the APPLYINISTNGS request.
				get { return ApplyInitialSettingsArgs.Command; }
			}
		}
	}
}
