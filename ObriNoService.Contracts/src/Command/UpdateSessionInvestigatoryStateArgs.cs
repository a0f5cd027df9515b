using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update the state of a session, whether is being reported for poor driving or potential
    /// equipment/suspect transponders.
    /// </summary>
    /// 
    public class UpdateSessionInvestigatoryStateArgs : CommandArgsBase<UpdateSessionInvestigatoryStateArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateSessionInvestigatoryState command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDSESINVSTS";

        /// <summary>
        /// The integer ID of the session to update.
        /// </summary>
        /// 
        public int SessionId { get; set; }

        /// <summary>
        /// The state of the driving standards in the session.
        /// </summary>
        /// 
        public InvestigatoryState SportingState { get; set; }

        /// <summary>
        /// The state of the equipment/engineering in the session.
        /// </summary>
        /// 
        public InvestigatoryState TechnicalState { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateSessionInvestigatoryState command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateSessionInvestigatoryState command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
