namespace ObriNoService.Contracts.Command.Maintenance
{
	/// <summary>
	/// Updates an existing kart component details.
	/// </summary>
    public class UpdateKartComponentArgs : CommandArgsBase<UpdateKartComponentArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "UPDKTCMPNT";

		/// <summary>Gets or sets the unique identifier of the component.</summary>
		public int ComponentId { get; set; }

		/// <summary>Gets or sets the code for the component.</summary>
		public string Code { get; set; }

		/// <summary>Gets or sets the description for the component.</summary>
		public string Description { get; set; }

		/// <summary>Initialises a new instance of the <see cref="UpdateKartComponentArgs"/> class.</summary>
		public UpdateKartComponentArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="UpdateKartComponentArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with UPDKTCMPNT. Code and Description are replaced on the component named
				// by ComponentId; nothing more is returned.
				get { return UpdateKartComponentArgs.Command; }
			}
		}
	}
}
