/*
 * Given an event, a session and a merge id, asks which grids need updating. The reply holds two
 * lists: sessions whose grids drivers are promoted to, and session groups whose grids must be
 * generated.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetSessionsRequiringGridsArgs : CommandArgsBase<GetSessionsRequiringGridsArgs.Response>
    {
        public int EventId { get; set; }
        public int SessionId { get; set; }
        public int MergeId { get; set; }
        public static readonly string Command = "GETGRDSTOUPDFORSES";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public SessionInfo[] GridsToPromoteDriversTo { get; set; }
            public SessionGroupInfo[] GridsToGenerate { get; set; }
        }
    }
}
