using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Loads one point scheme by its id.
    /// </summary>
    public class GetPointSchemeArgs : CommandArgsBase<GetPointSchemeArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETPTSCM";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the point scheme.
        /// </summary>
        /// <value>The id of the point scheme.</value>
        public int PointSchemeId { get; set; }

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
            /// Gets or sets the point scheme.
            /// </summary>
            /// <value>The point scheme.</value>
            public PointSchemeInfo PointScheme { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
