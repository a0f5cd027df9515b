/*
 * Asks for one session's pit stops by SessionId. The reply groups them as CompetitorStopsInfo
 * entries under the shared command code.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetSessionPitstopsArgs : CommandArgsBase<GetSessionPitstopsArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "GETSESSTPS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public CompetitorStopsInfo[] Stops { get; set; }
        }
    }
}
