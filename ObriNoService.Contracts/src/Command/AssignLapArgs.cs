/*
 * Request pairing one lap passing, identified by a long id, with a race competitor in a session;
 * the nested Response carries no extra data.
 */
namespace ObriNoService.Contracts.Command
{
    public class AssignLapArgs : CommandArgsBase<AssignLapArgs.Response>
    {
        public static readonly string Command = "ASGNLAP";

        public int SessionId { get; set; }
        public long LapPassingId { get; set; }
        public int RaceCompetitorId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
