/*
 * Sets one competitor's score penalty in one championship; the reply only reports the command
 * code.
 */
namespace ObriNoService.Contracts.Command
{
    public class SetChampionshipScorePenaltyArgs : CommandArgsBase<SetChampionshipScorePenaltyArgs.Response>
    {
        public int ChampionshipId { get; set; }
        public int CompetitorId { get; set; }
        /// <summary>
        /// A nullable double, so a request can carry no penalty at all, which is a different value
        /// from a penalty of 0.
        /// </summary>
        public double? Penalty { get; set; }

        public static readonly string Command = "SETCMPCMPPEN";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetChampionshipScorePenaltyArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
