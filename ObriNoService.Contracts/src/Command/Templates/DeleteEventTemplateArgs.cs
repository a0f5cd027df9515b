namespace ObriNoService.Contracts.Command.Templates
{
    /// <summary>
    /// Arguments for the DELEVTTMPLT command. The template to remove is identified only by its ID.
    /// </summary>
    public class DeleteEventTemplateArgs : CommandArgsBase<DeleteEventTemplateArgs.Response>
    {
        /// <summary>
        /// The integer ID of the DeleteEventTemplate command.
        /// </summary>
        /// 
        public static readonly string Command = "DELEVTTMPLT";

        /// <summary>
        /// The id of the template to be removed
        /// </summary>
        public int TemplateId { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a DeleteEventTemplate command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the DeleteEventTemplate command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
