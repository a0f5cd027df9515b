/*
 * Sets a tiebreak value for one competitor in one championship and pairs it with a reply that
 * reports the same command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class SetChampionshipScoreTiebreakArgs : CommandArgsBase<SetChampionshipScoreTiebreakArgs.Response>
    {
        public int ChampionshipId { get; set; }
        public int CompetitorId { get; set; }
        /// <summary>
        /// Unlike the penalty and score commands, this is a non-nullable short, so a request always
        /// sends a value, which is 0 if never set.
        /// </summary>
        public short Tiebreak { get; set; }

        public static readonly string Command = "SETCMPTBK";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetChampionshipScoreTiebreakArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
