/*
 * Asks for the competitors queued for one event. The reply's QueuedCompetitors is a public field
 * rather than a property like the other members here.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetQueuedCompetitorsArgs : CommandArgsBase<GetQueuedCompetitorsArgs.Response>
    {
        public int EventId { get; set; }
        public static readonly string Command = "GETQCMPS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public QueuedCompetitorInfo[] QueuedCompetitors;
        }
    }
}
