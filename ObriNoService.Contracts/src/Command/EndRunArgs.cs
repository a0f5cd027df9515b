/*
 * Request naming one race competitor in a session, with a PrintCompetitorResult flag that is false
 * unless set; Response adds no fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class EndRunArgs : CommandArgsBase<EndRunArgs.Response>
    {
        public static readonly string Command = "ENDRUN";

        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public bool PrintCompetitorResult { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
