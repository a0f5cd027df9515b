namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update the text that is shown in Session Editor when reporting incidents.
    /// </summary>
    public class UpdateSessionInvestigatoryCommentsArgs : CommandArgsBase<UpdateSessionInvestigatoryCommentsArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateSessionInvestigatoryComments command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDSESINVCMTS";

        /// <summary>
        /// The integer ID of the session to update.
        /// </summary>
        /// 
        public int SessionId { get; set; }

        /// <summary>
        /// The text to be shown when the driving standards of the session are reported.
        /// </summary>
        /// 
        public string SportingComment { get; set; }

        /// <summary>
        /// The text to be shown when the equipment/engineering of the session is reported.
        /// </summary>
        /// 
        public string TechnicalComment { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateSessionInvestigatoryComments command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateSessionInvestigatoryComments command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
