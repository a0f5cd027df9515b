/*
 * Asks for the current event without any input and receives it as a single EventInfo in the nested
 * Response; the request carries no id, so it does not name an event itself.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetCurrentEventArgs : CommandArgsBase<GetCurrentEventArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCUREVT";

        #endregion Constants

        #region Properties

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Ties the reply to this request's command code.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the event.
            /// </summary>
            /// <value>The event.</value>
            public EventInfo Event { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
