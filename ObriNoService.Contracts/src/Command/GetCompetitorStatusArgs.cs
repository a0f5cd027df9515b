namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Carries a race competitor id and a new status string; the response reports the competitor's
    /// status as a string.
    /// </summary>
    public class GetCompetitorStatusArgs : CommandArgsBase<GetCompetitorStatusArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCMPSTS";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the competitor id to use.
        /// </summary>
        /// <value>The id of the competitor.</value>
        public int RaceCompetitorId { get; set; }

        /// <summary>
        /// Gets or sets the new status to apply to that competitor.
        /// </summary>
        /// <value>The new status.</value>
        public string NewStatus { get; set; }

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
            /// Gets or sets the status of the competitor.
            /// </summary>
            /// <value>The status of the competitor.</value>
            public string Status { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
