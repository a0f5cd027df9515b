using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Lists penalty schemes; archived ones are left out unless IncludeArchived is set.
    /// </summary>
    public class GetPenaltySchemesArgs : CommandArgsBase<GetPenaltySchemesArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETPENSCHMS";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether to include archived schemes.
        /// </summary>
        /// <value><c>true</c> to include archived schemes; otherwise, <c>false</c>.</value>
        public bool IncludeArchived { get; set; }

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
            /// Gets or sets the schemes.
            /// </summary>
            /// <value>The schemes.</value>
            public PenaltySchemeInfo[] Schemes { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
