/*
 * Removes one race competitor from a session's grid. The reply holds only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class RemoveCompetitorFromGridArgs : CommandArgsBase<RemoveCompetitorFromGridArgs.Response>
    {
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public static readonly string Command = "REMCMPFRMGRD";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
