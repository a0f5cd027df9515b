/*
 * Removes one penalty, by PenaltyId, from a race competitor in a session. The Response returns
 * only the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class RemovePenaltyArgs : CommandArgsBase<RemovePenaltyArgs.Response>
    {
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public int PenaltyId { get; set; }

        public static readonly string Command = "REMCOMPPEN";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
