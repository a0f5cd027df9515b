/*
 * Prints lap times for chosen event competitors across chosen sessions. It derives from the print
 * base types, so its Response is a PrintCommandResponse rather than a plain CommandResponseBase.
 */
using ObriNoService.Contracts.Command.Reports;

namespace ObriNoService.Contracts.Command
{
    public class PrintCompetitorLaptimesArgs : PrintCommandArgsBase<PrintCompetitorLaptimesArgs.Response>
    {
        public int EventId { get; set; }
        public int[] EventCompetitorIds { get; set; }
        public int[] SessionIds { get; set; }

        public static readonly string Command = "PRTCMPLAPS";

        public class Response : PrintCommandResponse
        {
            public override string CommandId => Command;
        }
    }
}
