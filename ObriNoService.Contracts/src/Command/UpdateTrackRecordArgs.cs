using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using System;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update a trackRecord
    /// </summary>
    public class UpdateTrackRecordArgs : CommandArgsBase<UpdateTrackRecordArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateTrackRecord command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDTRKRCD";

        /// <summary>
        /// The integer ID of the track record being updated
        /// </summary>
        public int TrackRecordId { get; set; }

        /// <summary>
        /// The DateTime the fastest lap occurred
        /// </summary>
        public DateTime WhenSet { get; set; }

        /// <summary>
        /// The lap TimeSpan of the fastest lap
        /// </summary>
        public TimeStamp LapTime { get; set; }

        /// <summary>
        /// The competitor who was involved
        /// </summary>
        public string SetBy { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateTrackRecord command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateTrackRecord command.
            /// </summary>
            /// 
            public override string CommandId => Command;

            /// <summary>
            /// Updated trackRecord
            /// </summary>
            public TrackRecordInfo UpdatedRecord { get; set; }
        }
    }
}
