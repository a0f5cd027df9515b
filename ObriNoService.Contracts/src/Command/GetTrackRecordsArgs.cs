/*
 * Asks for the records held on one track, selected by TrackId. The Response echoes the command
 * code and returns TrackRecordInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetTrackRecordsArgs : CommandArgsBase<GetTrackRecordsArgs.Response>
    {
        public int TrackId { get; set; }
        public static readonly string Command = "GETTRKRECS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public TrackRecordInfo[] Records { get; set; }
        }
    }
}
