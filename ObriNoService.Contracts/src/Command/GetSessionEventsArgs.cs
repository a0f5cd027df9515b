/*
 * Asks for the events recorded against one session, selected by SessionId. The Response echoes the
 * command code and returns SessionEventInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetSessionEventsArgs : CommandArgsBase<GetSessionEventsArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "GETSESEVTS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public SessionEventInfo[] SessionEvents { get; set; }
        }
    }
}
