using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches the grid of the next race; the event id is optional on the request.
    /// </summary>
    public class GetNextRaceGridArgs : CommandArgsBase<GetNextRaceGridArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETNXTGRID";

        #endregion Constants

        #region Properties

        /// <summary>
        /// When left null, the event is chosen by the service, and the response reports which one
        /// it used.
        /// </summary>
        public int? EventId { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code; the reply's EventId gives the event that was actually used.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the event id.
            /// </summary>
            /// <value>The event id.</value>
            public int EventId { get; set; }

            /// <summary>
            /// Gets or sets the id of the next race.
            /// </summary>
            /// <value>The id of the next race.</value>
            public int SessionId { get; set; }

            /// <summary>
            /// Gets or sets the name of the session.
            /// </summary>
            /// <value>The name of the session.</value>
            public string SessionName { get; set; }

            /// <summary>
            /// Gets or sets the name of the grid.
            /// </summary>
            /// <value>The name of the grid.</value>
            public string GridType { get; set; }

            /// <summary>
            /// Gets or sets the session competitors.
            /// </summary>
            /// <value>The session creompetitors.</value>
            public SessionCompetitorInfo[] SessionCompetitors { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
