using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Loads one competitor by the competitor's id within an event, not by a global competitor id.
    /// </summary>
    public class GetCompetitorArgs : CommandArgsBase<GetCompetitorArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCOMP";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the competitor in the event.
        /// </summary>
        /// <value>The id of the competitor in the event.</value>
        public int EventCompetitorId { get; set; }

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
            /// Gets or sets the competitor.
            /// </summary>
            /// <value>The competitor.</value>
            public EventCompetitorInfo Competitor { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
