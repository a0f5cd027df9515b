namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Asks the service to export transponders to a file; the request carries no filter, so the
    /// export scope is decided by the service.
    /// </summary>
    public class ExportTranspondersArgs : CommandArgsBase<ExportTranspondersArgs.Response>
    {

        #region Constants

        public static readonly string Command = "EXPTTXPS";

        #endregion Constants

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code so the reply pairs with this command.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the name of the full file.
            /// </summary>
            /// <value>The name of the full file.</value>
            public string FullFileName { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
