namespace ObriNoService.Contracts.Command.Maintenance
{
	using ObriNoService.Contracts.Dto.Maintenance;

	/// <summary>
	/// Gets a collection of all defined service items.
	/// </summary>
    public class GetServiceItemsArgs : CommandArgsBase<GetServiceItemsArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETSRVITM";

		/// <summary>Initialises a new instance of the <see cref="GetServiceItemsArgs"/> class.</summary>
		public GetServiceItemsArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetServiceItemsArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with GETSRVITM. The response returns every defined service item, since
				// the request takes no filter.
				get { return GetServiceItemsArgs.Command; }
			}

			/// <summary>Gets the items.</summary>
			public ServiceItemInfo[] ServiceItems { get; set; }
		}
	}
}
