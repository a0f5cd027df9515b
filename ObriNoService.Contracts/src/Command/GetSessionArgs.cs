/*
 * Asks for one session by SessionId. Besides the session itself, the reply tells whether its event
 * spans several days and gives the event's start and end dates.
 */
using System;

using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetSessionArgs : CommandArgsBase<GetSessionArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "GETSES";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public SessionInfo Session { get; set; }
            public bool IsMultiDayEvent { get; set; }
            public DateTime EventStartDate { get; set; }
            public DateTime EventEndDate { get; set; }
        }
    }
}
