/*
 * Asks for one track by TrackId. The Response echoes the command code through CommandId and
 * returns a single TrackInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetTrackArgs : CommandArgsBase<GetTrackArgs.Response>
    {
        public int TrackId { get; set; }
        public static readonly string Command = "GETTRACK";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public TrackInfo Track { get; set; }
        }
    }
}
