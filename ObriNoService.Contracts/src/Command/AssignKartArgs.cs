/*
 * Request assigning a kart id to one race competitor in a session; the nested Response returns the
 * static Command string as its CommandId.
 */
namespace ObriNoService.Contracts.Command
{
    public class AssignKartArgs : CommandArgsBase<AssignKartArgs.Response>
    {
        public static readonly string Command = "ASGNKART";

        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public int KartId { get; set; }
        public bool UnassignExistingPassings { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
