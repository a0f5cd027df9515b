namespace ObriNoService.Contracts.Command.Maintenance
{
	/// <summary>
	/// Adds a new kart component.
	/// </summary>
    public class AddKartComponentArgs : CommandArgsBase<AddKartComponentArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "ADDKTCMPNT";

		/// <summary>Gets or sets the code for the component that is being added.</summary>
		public string Code { get; set; }

		/// <summary>Gets or sets the description for the component that is being added.</summary>
		public string Description { get; set; }

		/// <summary>Initialises a new instance of the <see cref="AddKartComponentArgs"/> class.</summary>
		public AddKartComponentArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="AddKartComponentArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with ADDKTCMPNT. ComponentId carries the identifier of the new component,
				// which UpdateKartComponentArgs later needs to change it.
				get { return AddKartComponentArgs.Command; }
			}

			/// <summary>Gets the identifier of the component created.</summary>
			public int ComponentId { get; set; }
		}
	}
}
