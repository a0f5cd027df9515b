namespace ObriNoService.Contracts.Command.Templates
{
    /// <summary>
    /// Arguments for the COPYEVTTMPLT command. The source template is named by its ID, and the
    /// response carries the ID of the newly created copy, which is separate from the source.
    /// </summary>
    public class CopyEventTemplateArgs : CommandArgsBase<CopyEventTemplateArgs.Response>
    {
        /// <summary>
        /// The integer ID of the CopyEventTemplate command.
        /// </summary>
        /// 
        public static readonly string Command = "COPYEVTTMPLT";

        /// <summary>
        /// The template id of the template to use for copying
        /// </summary>
        public int CopyFromTemplateId { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a CopyEventTemplate command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the CopyEventTemplate command.
            /// </summary>
            /// 
            public override string CommandId => Command;

            /// <summary>
            /// The integer ID of the new event template.
            /// </summary>
            /// 
            public int NewEventTemplateId { get; set; }
        }
    }
}
