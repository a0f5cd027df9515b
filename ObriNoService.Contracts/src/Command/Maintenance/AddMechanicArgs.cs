namespace ObriNoService.Contracts.Command.Maintenance
{
	/// <summary>
	/// Adds a new mechanic name that can be assigned to component and service maintenance jobs.
	/// </summary>
    public class AddMechanicArgs : CommandArgsBase<AddMechanicArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "ADDMECH";

		/// <summary>Gets or sets the name of the mechanic to add.</summary>
		public string Name { get; set; }

		/// <summary>Initialises a new instance of the <see cref="AddMechanicArgs"/> class.</summary>
		public AddMechanicArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="AddMechanicArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with ADDMECH. No identifier is returned for the new mechanic, while
				// UpdateMechanicArgs needs one in Id.
				get { return AddMechanicArgs.Command; }
			}
		}
	}
}
