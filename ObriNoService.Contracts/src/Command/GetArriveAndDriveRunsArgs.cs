using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches the arrive and drive runs recorded for one event.
    /// </summary>
    public class GetArriveAndDriveRunsArgs : CommandArgsBase<GetArriveAndDriveRunsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETADRUNS";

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
            /// Echoes the request code so the list of runs pairs with this request.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the runs.
            /// </summary>
            /// <value>The runs.</value>
            public RunInfo[] Runs { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
