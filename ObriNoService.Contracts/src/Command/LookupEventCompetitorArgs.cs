/*
 * Looks up a competitor within an event by an external id, passed as a string. The Response echoes
 * the command code and returns the matching CompetitorInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class LookupEventCompetitorArgs : CommandArgsBase<LookupEventCompetitorArgs.Response>
    {
        public int EventId { get; set; }
        public string ExternalCompetitorId { get; set; }

        public static readonly string Command = "LUEVTCMP";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public CompetitorInfo Competitor { get; set; }
        }
    }
}
