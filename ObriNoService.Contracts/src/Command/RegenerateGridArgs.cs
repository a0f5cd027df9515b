/*
 * Regenerates the grid for one session. The reply returns the resulting session competitors, which
 * can then replace the client's copy of the grid.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class RegenerateGridArgs : CommandArgsBase<RegenerateGridArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "GENGRID";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public SessionCompetitorInfo[] Competitors { get; set; }
        }
    }
}
