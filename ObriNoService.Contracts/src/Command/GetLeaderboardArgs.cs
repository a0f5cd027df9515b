using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches the points leaderboard of one event.
    /// </summary>
    public class GetLeaderboardArgs : CommandArgsBase<GetLeaderboardArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETLDRBRD";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the event.
        /// </summary>
        public int EventId { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code so the reply pairs with this request.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the leaderboard.
            /// </summary>
            /// <value>The leaderboard.</value>
            public CompetitorScoresInfo[] Leaderboard { get; set; }

            /// <summary>
            /// Gets or sets the maximum precision. This is the highest amount of fractional digits required to
            /// display all points.
            /// </summary>
            /// <value>The max precision.</value>
            public int MaxPrecision { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }

}
