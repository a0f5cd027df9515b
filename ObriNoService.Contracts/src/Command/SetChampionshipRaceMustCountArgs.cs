/*
 * Sets whether one competitor's race counts in a championship, with a single bool. The race is
 * picked out by SessionTpeCode, RoundNumber and SessionTypeNumber taken together.
 */
namespace ObriNoService.Contracts.Command
{
    public class SetChampionshipRaceMustCountArgs : CommandArgsBase<SetChampionshipRaceMustCountArgs.Response>
    {
        public int ChampionshipId { get; set; }
        public int CompetitorId { get; set; }

        /// <summary>
        /// These three fields are sent as a group; SetChampionshipTableRaceScoreArgs uses the same
        /// group to name a race.
        /// </summary>
        public string SessionTpeCode { get; set; }
        public short RoundNumber { get; set; }
        public short SessionTypeNumber { get; set; }
        public bool MustCount { get; set; }

        public static readonly string Command = "SETCMPRACMSTCT";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    // Reads the outer field, so this reply always reports "SETCMPRACMSTCT".
                    return SetChampionshipRaceMustCountArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
