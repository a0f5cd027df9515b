/*
 * Request naming a kart by its KartNumber string, not a numeric id, for one race competitor in a
 * session; Response echoes Command.
 */
namespace ObriNoService.Contracts.Command
{
    public class AssignKartFromTxMapArgs : CommandArgsBase<AssignKartFromTxMapArgs.Response>
    {
        public static readonly string Command = "ASGNTXMAPKART";

        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public string KartNumber { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
