using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Loads a single championship by its id.
    /// </summary>
    public class GetChampionshipArgs : CommandArgsBase<GetChampionshipArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCHAMP";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the championship to retrieve information for.
        /// </summary>
        /// <value>The id of the championship to retrieve information for.</value>
        public int ChampionshipId { get; set; }
        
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
            /// Carries the championship that was requested.
            /// </summary>
            public ChampionshipInfo Championship { get; set; }
            
            #endregion Properties

        }

        #endregion Responses

    }
}
