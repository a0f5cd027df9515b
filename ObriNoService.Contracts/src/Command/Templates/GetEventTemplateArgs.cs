namespace ObriNoService.Contracts.Command.Templates
{
	using ObriNoService.Contracts.Dto.Template;

	/// <summary>
	/// Gets the details for the identified event template.
	/// </summary>
    public class GetEventTemplateArgs : CommandArgsBase<GetEventTemplateArgs.Response>
    {
		/// <summary>
		/// Gets the command identifier.
		/// </summary>
		public static readonly string Command = "GETEVTTMPLT";

		/// <summary>
		/// Gets or sets the identifier for the template that you want to get the details for.
		/// </summary>
		public int TemplateId { get; set; }

        /// <summary>Initialises a new instance of the <see cref="GetEventTemplateArgs" /> class.</summary>
        public GetEventTemplateArgs()
        {
        }

		/// <summary>Contains all the information returned in response to a call on the <see cref="GetEventTemplateArgs"/> command.</summary>
		public class Response : CommandResponseBase
		{
			/// <summary>Gets the command identifier of the command that issued this response.</summary>
			public override string CommandId
			{
				// The response reports the same identifier as its command, so a caller can match a
				// response back to the GETEVTTMPLT request that produced it; changing either
				// string alone would break that pairing.
				get { return GetEventTemplateArgs.Command; }
			}

			/// <summary>Gets the name of the template.</summary>
			public string Name { get; set; }

			/// <summary>Gets the name of the group that the template belongs to.</summary>
			public string Group { get; set; }

			/// <summary>Gets the sequence number within the group that the template is positioned.</summary>
			public int Sequence { get; set; }

			/// <summary>Gets the flag indicating whether or not the template can be used when TxMap is switched on.</summary>
			public bool CanUseTxMap { get; set; }

			/// <summary>Gets the default number display mode for the template.</summary>
			public ObriNo.Core.Enums.NumberDisplayMode DefaultNumberDisplayMode { get; set; }

			/// <summary>Gets the details of the event template.</summary>
			public EventTemplateArgs Template { get; set; }
		}
	}
}
