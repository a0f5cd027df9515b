namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update the text that is shown when 'printing' a session.
    /// </summary>
    public class UpdateSessionCommentArgs : CommandArgsBase<UpdateSessionCommentArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateSessionComment command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDSESCMNT";

        /// <summary>
        /// The integer ID of the session to Update.
        /// </summary>
        /// 
        public int SessionId { get; set; }

        /// <summary>
        /// The text to be shown when the session is printed.
        /// </summary>
        /// 
        public string Comment { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a UpdateSessionComment command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateSessionComment command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
