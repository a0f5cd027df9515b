using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Asks for heat grids to be built for the given competitor groups in one event; the response
    /// carries only the echoed code.
    /// </summary>
    public class GenerateHeatGridsArgs : CommandArgsBase<GenerateHeatGridsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GENHTGRDS";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the event.
        /// </summary>
        /// <value>The id of the event.</value>
        public int EventId { get; set; }

        /// <summary>
        /// Gets or sets the groups to generate the grid for.
        /// </summary>
        /// <value>The groups to generate the grid for.</value>
        public CompetitorGroupInfo[] Groups { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code; no grid data is returned by this command.
            /// </summary>
            public override string CommandId => Command;

            #endregion Properties

        }

        #endregion Responses

    }
}
