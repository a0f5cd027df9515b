/*
 * Asks for the sessions still remaining in an event. The Response echoes the command code and
 * returns SessionInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class RemainingSessionsArgs : CommandArgsBase<RemainingSessionsArgs.Response>
    {
        public int EventId { get; set; }
        public static readonly string Command = "REMSES";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public SessionInfo[] Sessions { get; set; }
        }
    }
}
