namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Signals a false start for one session; ResetClock decides whether timing restarts from zero.
    /// </summary>
    public class FalseStartSessionArgs : CommandArgsBase<FalseStartSessionArgs.Response>
    {

        #region Constants

        public static readonly string Command = "FALSTA";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the session.
        /// </summary>
        /// <value>The id of the session.</value>
        public int SessionId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the clock should be reset.
        /// </summary>
        /// <value><c>true</c> if the clock will be reset; <c>false</c> otherwise.</value>
        public bool ResetClock { get; set; }

        #endregion Properties

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code so the caller can pair this otherwise empty reply with its
            /// request.
            /// </summary>
            public override string CommandId => Command;

            #endregion Properties

        }

        #endregion Responses

    }
}
