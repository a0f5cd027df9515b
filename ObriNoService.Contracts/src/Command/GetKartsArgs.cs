using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Lists karts; archived and unavailable karts are left out unless their flags are set.
    /// </summary>
    public class GetKartsArgs : CommandArgsBase<GetKartsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETKARTS";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether to show archived karts.
        /// </summary>
        /// <value><c>true</c> if archived karts are shown; otherwise, <c>false</c>.</value>
        public bool ShowArchived { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show unavailable karts.
        /// </summary>
        /// <value><c>true</c> if unavailable karts are shown; otherwise, <c>false</c>.</value>
        public bool ShowUnavailable { get; set; }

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

            public KartInfo[] Karts { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
