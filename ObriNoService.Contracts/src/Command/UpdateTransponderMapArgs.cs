namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Map a kart number to a transponder
    /// </summary>
    public class UpdateTransponderMapArgs : CommandArgsBase<UpdateTransponderMapArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateTransponderMap command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDTXMAP";

        /// <summary>
        /// The kart number to be mapped
        /// </summary>
        public string KartNumber { get; set; }

        /// <summary>
        /// The transponder ID that the given kart number is mapped to.
        /// </summary>
        public int TransponderId { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateTransponderMap command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateTransponderMap command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
