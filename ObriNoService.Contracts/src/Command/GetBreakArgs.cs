using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Loads one break, identified by both the event id and the break id.
    /// </summary>
    public class GetBreakArgs : CommandArgsBase<GetBreakArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETBRK";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the event.
        /// </summary>
        /// <value>The id of the event.</value>
        public int EventId { get; set; }

        /// <summary>
        /// Gets or sets the id of the break to load.
        /// </summary>
        /// <value>The id of the break to load.</value>
        public int BreakId { get; set; }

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
            /// Carries the break that was requested.
            /// </summary>
            public BreakInfo Break { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
