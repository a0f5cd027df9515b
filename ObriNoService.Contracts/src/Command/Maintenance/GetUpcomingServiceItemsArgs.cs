namespace ObriNoService.Contracts.Command.Maintenance
{
	using ObriNoService.Contracts.Dto.Maintenance;

	/// <summary>
	/// Gets a collection of all upcoming service items for all karts.
	/// </summary>
    public class GetUpcomingServiceItemsArgs : CommandArgsBase<GetUpcomingServiceItemsArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETUPCMGSVCITMS";

		/// <summary>Initialises a new instance of the <see cref="GetUpcomingServiceItemsArgs"/> class.</summary>
		public GetUpcomingServiceItemsArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetUpcomingServiceItemsArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with GETUPCMGSVCITMS. The response covers all karts, since the request
				// takes no kart filter.
				get { return GetUpcomingServiceItemsArgs.Command; }
			}

			/// <summary>Gets the items.</summary>
			public UpcomingServiceItem[] ServiceItems { get; set; }
		}
	}
}
