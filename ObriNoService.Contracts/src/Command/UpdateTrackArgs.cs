using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Update a track
    /// </summary>
    public class UpdateTrackArgs : CommandArgsBase<UpdateTrackArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateTrack command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDTRK";

        /// <summary>
        /// The track Id
        /// </summary>
        public int TrackId { get; set; }

        /// <summary>
        /// The abbreviated text within the software for the track
        /// </summary>
        public string TrackCode { get; set; }

        /// <summary>
        /// The full name of the track
        /// </summary>
        public string TrackName { get; set; }

        /// <summary>
        /// The track length in metres
        /// </summary>
        public int TrackLength { get; set; }

        /// <summary>
        /// The grid type; used to calculate the grid output when losing positions for a
        /// shortcut/cut corner.
        /// </summary>
        public string GridType { get; set; }

        /// <summary>
        /// Whether all laps will be affected if a short cut is detected or just the first.
        /// </summary>
        public bool ShortcutOnFirstLap { get; set; }

        /// <summary>
        /// Whether the start line exists halfway through the lap. If true shortcut checks
        /// in qualifying sessions will only be performed on the second half of the lap.
        /// </summary>
        public bool StartLineAfterLoop { get; set; }

        /// <summary>
        /// A variable just used in Results Plus (String name is MinimumLapTime)
        /// </summary>
        public TimeStamp? MinimumLaptime { get; set; }

        /// <summary>
        /// A variable just used in Results Plus (string name is CircuitMap)
        /// </summary>
        public string CircuitMap { get; set; }

        /// <summary>
        /// Whether the track is archived (hidden) on result to make room for the main tracks
        /// </summary>
        public bool Archived { get; set; }

        /// <summary>
        /// A list of the penalty flags that can be shown in the software when viewing results for
        /// the track and trigger a shortcut notification change the displayed location.
        /// </summary>
        public TrackFlagPointInfo[] FlagPoints { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateTrack command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateTrack command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
