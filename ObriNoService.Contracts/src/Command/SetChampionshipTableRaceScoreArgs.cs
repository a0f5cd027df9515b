/*
 * Writes one competitor's score for a single race in a championship table. The race is named by
 * the three fields under the Race Identity comment.
 */
namespace ObriNoService.Contracts.Command
{
    public class SetChampionshipTableRaceScoreArgs : CommandArgsBase<SetChampionshipTableRaceScoreArgs.Response>
    {
        public int ChampionshipId { get; set; }
        public int CompetitorId { get; set; }

        // Race Identity
        public string SessionTpeCode { get; set; }
        public short RoundNumber { get; set; }
        public short SessionTypeNumber { get; set; }

        /// <summary>
        /// Nullable, so a request may carry no score, which differs from a score of 0; the
        /// round-level score command works the same way.
        /// </summary>
        public double? Score { get; set; }

        public static readonly string Command = "SETCMPRACSC";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetChampionshipTableRaceScoreArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
