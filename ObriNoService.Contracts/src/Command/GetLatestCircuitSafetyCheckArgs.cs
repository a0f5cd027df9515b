using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches the latest circuit safety check and the earlier ones; the request takes no
    /// parameters.
    /// </summary>
    public class GetLatestCircuitSafetyCheckArgs : CommandArgsBase<GetLatestCircuitSafetyCheckArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETLTSTCIRCHK";

        #endregion Constants

        #region Properties

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code; PreviousChecks is ordered latest first.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the latest check.
            /// </summary>
            /// <value>The latest check.</value>
            public CircuitSafetyCheckInfo LatestCheck { get; set; }

            /// <summary>
            /// Gets or sets the previous checks (latest first).
            /// </summary>
            /// <value>The previous checks.</value>
            public CircuitSafetyCheckInfo[] PreviousChecks { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
