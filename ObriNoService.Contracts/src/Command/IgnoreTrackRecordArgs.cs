/*
 * Names a race competitor in a session whose track record is to be ignored. The reply holds only
 * the echoed command code.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class IgnoreTrackRecordArgs : CommandArgsBase<IgnoreTrackRecordArgs.Response>
    {
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public static readonly string Command = "IGNTTRKRCD";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
