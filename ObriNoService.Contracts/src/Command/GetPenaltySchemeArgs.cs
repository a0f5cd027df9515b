using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Loads one penalty scheme by its id.
    /// </summary>
    public class GetPenaltySchemeArgs : CommandArgsBase<GetPenaltySchemeArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETPENSCHM";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the penalty scheme.
        /// </summary>
        /// <value>The id of the penalty scheme.</value>
        public int PenaltySchemeId { get; set; }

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
            /// Gets or sets the penalty scheme.
            /// </summary>
            /// <value>The scheme.</value>
            public PenaltySchemeInfo Scheme { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
