using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches the standings table of one championship; ShowAllCompetitors widens which competitors
    /// appear.
    /// </summary>
    public class GetChampionshipTableArgs : CommandArgsBase<GetChampionshipTableArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCHAMPTBL";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the championship.
        /// </summary>
        /// <value>The id of the championship.</value>
        public int ChampionshipId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show all competitors.
        /// </summary>
        /// <value><c>true</c> to show all competitors; otherwise, <c>false</c>.</value>
        public bool ShowAllCompetitors { get; set; }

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
            /// Carries the standings table that was built.
            /// </summary>
            public ChampionshipTableInfo Table { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
