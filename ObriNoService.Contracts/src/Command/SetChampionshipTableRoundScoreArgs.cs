/*
 * Round-level counterpart of the race score command. It names a round only by RoundNumber, so it
 * has no session type fields, and it carries a nullable score.
 */
namespace ObriNoService.Contracts.Command
{
    public class SetChampionshipTableRoundScoreArgs : CommandArgsBase<SetChampionshipTableRoundScoreArgs.Response>
    {
        public int ChampionshipId { get; set; }
        public int CompetitorId { get; set; }

        // Round Identity
        public short RoundNumber { get; set; }

        /// <summary>
        /// A null here is a value distinct from 0.0, so the receiver can tell the two apart.
        /// </summary>
        public double? Score { get; set; }
        
        public static readonly string Command = "SETCMPRNDSC";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetChampionshipTableRoundScoreArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
