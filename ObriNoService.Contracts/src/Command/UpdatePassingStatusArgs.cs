using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Command to update the status of a lap.
    /// </summary>
    /// 
    public class UpdatePassingStatusArgs : CommandArgsBase<UpdatePassingStatusArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateLapStatusArgs command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDLAPSTS";

        /// <summary>
        /// The integer ID of the session.
        /// </summary>
        /// 
        public int SessionId { get; set; }

        /// <summary>
        /// The ID of the car to whom the passing belongs
        /// </summary>
        /// 
        public int RaceCompetitorId { get; set; }

        /// <summary>
        /// The ID of the passing to update
        /// </summary>
        /// 
        public long PassingId { get; set; }

        /// <summary>
        /// The new status of the lap passing
        /// </summary>
        /// 
        public LapStatus NewStatus { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateLapStatus command.
        /// </summary>
        /// 
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateLapStatus command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
