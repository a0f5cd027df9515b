using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Looks up a single event by id; the response carries the event details in Event.
    /// </summary>
    public class FindEventArgs : CommandArgsBase<FindEventArgs.Response>
    {

        #region Constants

        public static readonly string Command = "FINDEVT";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the event.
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
            /// Echoes the request code back so the reply matches this lookup.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the informaiton describing the event itself.
            /// </summary>
            public EventInfo Event { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
