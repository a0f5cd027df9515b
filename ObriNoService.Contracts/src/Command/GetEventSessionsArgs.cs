using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches an event's sessions together with the point schemes, session types and tracks used
    /// to edit them.
    /// </summary>
    public class GetEventSessionsArgs : CommandArgsBase<GetEventSessionsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETEVTSES";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Identifies the event whose sessions are loaded.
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
            /// Echoes the request code so the reply pairs with this request.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the point schemes for this event.
            /// </summary>
            /// <value>The point schemes.</value>
            public PointSchemeInfo[] PointSchemes { get; set; }

            /// <summary>
            /// Gets or sets the session types for this event.
            /// </summary>
            /// <value>The session types.</value>
            public SessionTypeInfo[] SessionTypes { get; set; }

            /// <summary>
            /// Gets or sets the tracks available.
            /// </summary>
            /// <value>The tracks.</value>
            public TrackInfo[] Tracks { get; set; }

            /// <summary>
            /// Gets or sets a list of sessions for this event.
            /// </summary>
            /// <value>The sessions.</value>
            public SessionInfo[] Sessions { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
