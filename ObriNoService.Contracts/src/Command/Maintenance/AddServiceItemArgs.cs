namespace ObriNoService.Contracts.Command.Maintenance
{
	using ObriNoService.Contracts.Dto.Maintenance;

	/// <summary>
	/// Adds a new service item.
	/// </summary>
    public class AddServiceItemArgs : CommandArgsBase<AddServiceItemArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "ADDSVCITEM";

		/// <summary>Gets or sets the code for the component that is being added.</summary>
		public string Code { get; set; }

		/// <summary>Gets or sets the description for the component that is being added.</summary>
		public string Description { get; set; }

		/// <summary>Gets or sets the type of interval.</summary>
		/// <remarks>The interval is the number of (match, qual or prac) laps or test minutes before a service is due (depending on the "Based On" setting).</remarks>
		public ServiceIntervalTypeInfo IntervalType { get; set; }

		/// <summary>Gets or sets the actual interval value.</summary>
		public int Interval { get; set; }

		/// <summary>Initialises a new instance of the <see cref="AddServiceItemArgs"/> class.</summary>
		public AddServiceItemArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="AddServiceItemArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with ADDSVCITEM. Interval is read in the unit chosen by IntervalType, so
				// for example 50 means fifty laps or fifty test minutes.
				get { return AddServiceItemArgs.Command; }
			}

			/// <summary>Gets the identifier of the service item created.</summary>
			public int ServiceItemId { get; set; }
		}
	}
}
