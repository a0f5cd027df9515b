/*
 * Request naming an event, a session and an array of race competitor ids; RaceCompetitorIds is
 * null unless the caller fills it.
 */
namespace ObriNoService.Contracts.Command
{
    public class ClearAllocatedKartsArgs : CommandArgsBase<ClearAllocatedKartsArgs.Response>
    {
        public static readonly string Command = "CLRALOCKTS";

        public int EventId { get; set; }
        public int SessionId { get; set; }
        public int[] RaceCompetitorIds { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
