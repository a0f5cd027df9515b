namespace ObriNoService.Contracts.Command.Maintenance
{
	using ObriNoService.Contracts.Dto.Maintenance;

	/// <summary>
	/// Gets a collection of all defined kart components.
	/// </summary>
    public class GetKartComponentsArgs : CommandArgsBase<GetKartComponentsArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETKRTCMPS";

		/// <summary>Initialises a new instance of the <see cref="GetKartComponentsArgs"/> class.</summary>
		public GetKartComponentsArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetKartComponentsArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with GETKRTCMPS. The response returns every defined component, since the
				// request takes no filter.
				get { return GetKartComponentsArgs.Command; }
			}

			/// <summary>Gets the components.</summary>
			public KartComponentInfo[] Components { get; set; }
		}
	}
}
