namespace ObriNoService.Contracts.Command.Maintenance
{
	/// <summary>
	/// Updates the details of an existing mechanic that can be assigned to component and service maintenance jobs.
	/// </summary>
    public class UpdateMechanicArgs : CommandArgsBase<UpdateMechanicArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "UPDMECH";

		/// <summary>Gets or sets unique identifier of the mechanic to update.</summary>
		public int Id { get; set; }

		/// <summary>Gets or sets the new name for the mechanic.</summary>
		public string Name { get; set; }

		/// <summary>Gets or sets the new archived state for the mechanic.</summary>
		public bool Archived { get; set; }

		/// <summary>Initialises a new instance of the <see cref="UpdateMechanicArgs"/> class.</summary>
		public UpdateMechanicArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="UpdateMechanicArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Paired with UPDMECH. Name and Archived are both sent on every update, so
				// changing only one still means sending the current value of the other.
				get { return UpdateMechanicArgs.Command; }
			}
		}
	}
}
