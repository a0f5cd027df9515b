/*
 * Sends a lap time for a track and race class, with a sub class, the date it was set and who set
 * it. The reply returns the stored record as a Dto.TrackRecordInfo.
 */
using ObriNo.Core.Model;
using System;

namespace ObriNoService.Contracts.Command
{
    public class AddTrackRecordArgs : CommandArgsBase<AddTrackRecordArgs.Response>
    {
        public static readonly string Command = "ADDTRKRCD";

        public class Response : CommandResponseBase
        {
            public override string CommandId => AddTrackRecordArgs.Command;
            public Dto.TrackRecordInfo NewRecord { get; set; }
        }

        public int TrackId { get; set; }
        public int RaceClassId { get; set; }
        /// <summary>
        /// This is free text, not an id, and it may be null.
        /// </summary>
        public string SubClass { get; set; }
        public DateTime WhenSet { get; set; }
        public TimeStamp LapTime { get; set; }
        public string SetBy { get; set; }
    }
}
