namespace ObriNoService.Contracts.Command.Templates
{
	using ObriNo.Core.Enums;
	using ObriNoService.Contracts.Dto.Template;

	/// <summary>
	/// Saves an event template.
	/// </summary>
    public class SaveEventTemplateArgs : CommandArgsBase<SaveEventTemplateArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "SAVEEVTTMPLT";

		/// <summary>Gets or sets the identifier of the template that is being updated.</summary>
		/// <remarks>If specified as zero then that indicates a new template will be created.</remarks>
		public int TemplateId { get; set; }

		/// <summary>Gets or sets the name of the template that is being updated.</summary>
		public string TemplateName { get; set; }

		/// <summary>Gets or sets the type of event that the template will create.</summary>
		/// <remarks>
		/// This type cannot be changed from the original type that the template was created as.
		/// </remarks>
		public EventType EventType { get; set; }

		/// <summary>Gets or sets the sequence number that the template is ordered within the group.</summary>
		public int Sequence { get; set; }

		/// <summary>Gets or sets the name of the group that the template is to belong to.</summary>
		public string GroupName { get; set; }

		/// <summary>Gets or sets the template that is being updated.</summary>
		public EventTemplateArgs Template { get; set; }

        /// <summary>Initialises a new instance of the <see cref="SaveEventTemplateArgs" /> class.</summary>
        public SaveEventTemplateArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="SaveEventTemplateArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Tied to SaveEventTemplateArgs.Command for request and response pairing. When
				// TemplateId was sent as zero, EventTemplateId in this response carries the
				// identifier of the newly created template, which the caller needs for later
				// saves.
				get { return SaveEventTemplateArgs.Command; }
			}

			/// <summary>Gets the identifier of the template that was updated.</summary>
			public int EventTemplateId { get; set; }
		}
	}
}
