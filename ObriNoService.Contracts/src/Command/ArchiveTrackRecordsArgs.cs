/*
 * Sends a track, a race class, a sub class, a sub-class match flag and a date to the track record
 * archive command. The reply carries no fields of its own.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public class ArchiveTrackRecordsArgs : CommandArgsBase<ArchiveTrackRecordsArgs.Response>
    {
        public static readonly string Command = "ACHVTRKRCD";

        public class Response : CommandResponseBase
        {
            public override string CommandId => ArchiveTrackRecordsArgs.Command;
        }

        public int TrackId { get; set; }
        public int RaceClassId { get; set; }
        public string SubClass { get; set; }
        /// <summary>
        /// This is a plain flag that goes together with SubClass and defaults to false when not
        /// set.
        /// </summary>
        public bool MatchSubClass { get; set; }
        public DateTime ArchiveDate { get; set; }
    }
}
