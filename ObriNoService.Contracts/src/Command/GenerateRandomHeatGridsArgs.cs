using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Builds random heat grids for the given groups using the supplied settings, and reports the
    /// grids and whether they differ from stored ones.
    /// </summary>
    public class GenerateRandomHeatGridsArgs : CommandArgsBase<GenerateRandomHeatGridsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GENRNDHGRDS";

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

        /// <summary>
        /// Gets or sets the settings to use to generate the grid.
        /// </summary>
        /// <value>The settings.</value>
        public RandomHeatGridSettings Settings { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code so the caller can pair the generated grids with this
            /// request.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the generated session grid.
            /// </summary>
            /// <value>The generated session grid.</value>
            public SessionGridInfo[] SessionGrids { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the generated session grid contains changes compared to
            /// what was already in the database.
            /// </summary>
            /// <value><c>true</c> if changes; <c>false</c> otherwise.</value>
            public bool HasChanges { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
