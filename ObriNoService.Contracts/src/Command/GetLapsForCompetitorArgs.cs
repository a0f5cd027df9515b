/*
 * Fetches the laps one competitor drove in one session: both ids are sent, and the nested Response
 * returns CompetitorLapInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetLapsForCompetitorArgs : CommandArgsBase<GetLapsForCompetitorArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCMPLAPS";

        #endregion Constants

        #region Properties

        public int SessionId { get; set; }

        /// <summary>
        /// Identifies the competitor within the race, alongside SessionId; both are plain ints, so
        /// a value left unset is sent as zero.
        /// </summary>
        public int RaceCompetitorId { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            public override string CommandId => Command;

            public CompetitorLapInfo[] Laps { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
