using ObriNoService.Contracts.Dto.Export;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Asks the service to export event results for the selected FIA IKR entries, answered by a
    /// response that reports where the files were written.
    /// </summary>
    public class ExportFiaIkrResultsArgs : CommandArgsBase<ExportFiaIkrResultsArgs.Response>
    {

        #region Constants

        /// <summary>
        /// The code is echoed back by the response's CommandId, so changing it here changes both
        /// sides at once.
        /// </summary>
        public static readonly string Command = "EXPFIAIKRRES";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the event.
        /// </summary>
        /// <value>The id of the event.</value>
        public int EventId { get; set; }

        /// <summary>
        /// Gets or sets the results to export.
        /// </summary>
        /// <value>The results to export.</value>
        public FiaIkrResultSelection[] ResultsToExport { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Returns the request's own command code, so a reply can be matched to the request
            /// that produced it.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the path to the files.
            /// </summary>
            /// <value>The path to the files.</value>
            public string FilesPath { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
