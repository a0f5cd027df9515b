namespace ObriNoService.Contracts.Command.Templates
{
	using ObriNoService.Contracts.Dto;
	using ObriNoService.Contracts.Dto.Import;

	/// <summary>
	/// Gets the information about all the stored event templates.
	/// </summary>
	public class GetEventTemplatesArgs : CommandArgsBase<GetEventTemplatesArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETEVTTMPL";

		/// <summary>Initialises a new instance of the <see cref="GetEventTemplatesArgs"/> class.</summary>
        public GetEventTemplatesArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetEventTemplatesArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// Returned identifier must stay equal to GetEventTemplatesArgs.Command so
				// responses pair with requests; note this string differs from the single-template
				// command only by its last letter, so the two are easy to swap by mistake.
				get { return GetEventTemplatesArgs.Command; }
			}

			/// <summary>Gets the collection of templates.</summary>
			public EventTemplateInfo[] Templates { get; set; }

			/// <summary>Gets the flattened import default options.</summary>
			public ImportDefaultInfo ImportDefaults { get; set; }
		}
	}
}
