/*
 * Holds the fields for the track command, whose reply returns the new TrackId. The fields cover
 * the track's code and name, its length, two start and lap flags, an optional minimum lap time, a
 * map string and a list of flag points.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Command
{
    public class AddTrackArgs : CommandArgsBase<AddTrackArgs.Response>
    {
        public static readonly string Command = "ADDTRK";

        public class Response : CommandResponseBase
        {
            public override string CommandId => AddTrackArgs.Command;
            public int TrackId { get; set; }
        }

        public string TrackCode { get; set; }
        public string TrackName { get; set; }
        public int TrackLength { get; set; }
        public string GridType { get; set; }
        public bool ShortcutOnFirstLap { get; set; }
        public bool StartLineAfterLoop { get; set; }
        /// <summary>
        /// This is nullable, so no minimum lap time can be sent.
        /// </summary>
        public TimeStamp? MinimumLaptime { get; set; }
        public string CircuitMap { get; set; }

        /// <summary>
        /// This stays null unless it is set; each entry is a Dto.TrackFlagPointInfo.
        /// </summary>
        public Dto.TrackFlagPointInfo[] FlagPoints { get; set; }
    }
}
