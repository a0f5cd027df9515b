using System;

using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches the session list of one event, plus its name, its date span and whether it spans
    /// several days.
    /// </summary>
    public class GetEventSessionListArgs : CommandArgsBase<GetEventSessionListArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETEVTSESLST";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the event id.
        /// </summary>
        /// <value>The event id.</value>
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
            /// Gets or sets a value indicating whether this instance is multi day event.
            /// </summary>
            /// <value><c>true</c> if this instance is multi day event; otherwise, <c>false</c>.</value>
            public bool IsMultiDayEvent { get; set; }

            /// <summary>
            /// Gets or sets the name of the event.
            /// </summary>
            /// <value>The name of the event.</value>
            public string EventName { get; set; }

            /// <summary>
            /// Gets or sets the start date.
            /// </summary>
            /// <value>The start date.</value>
            public DateTime StartDate { get; set; }

            /// <summary>
            /// Gets or sets the end date.
            /// </summary>
            /// <value>The end date.</value>
            public DateTime EndDate { get; set; }

            /// <summary>
            /// Gets or sets list of sessions.
            /// </summary>
            /// <value>The sessions.</value>
            public SessionListInfo[] Sessions { get; set; }


            #endregion Properties

        }

        #endregion Responses

    }
}
