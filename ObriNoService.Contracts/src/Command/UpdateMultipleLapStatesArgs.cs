using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Command to update the status of a lap.
    /// </summary>
    /// 
    public class UpdateMultipleLapStatesArgs : CommandArgsBase<UpdateMultipleLapStatesArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateMultipleLapStatesArgs command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDMULTLAPSTS";

        /// <summary>
        /// The integer ID of the session.
        /// </summary>
        /// 
        public int SessionId { get; set; }

        /// <summary>
        /// The ID of the passings to update
        /// </summary>
        /// 
        public long[] LapPassingIds { get; set; }

        /// <summary>
        /// The new status of the lap passings
        /// </summary>
        /// 
        public LapStatus NewStatus { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateMultipleLapStatesArgs command.
        /// </summary>
        /// 
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateMultipleLapStatesArgs command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
