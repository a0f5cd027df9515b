using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Loads the settings of one event.
    /// </summary>
    public class GetEventSettingsArgs : CommandArgsBase<GetEventSettingsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETEVTSTNGS";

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
            /// Echoes the request code so the reply pairs with this request.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the event settings.
            /// </summary>
            /// <value>The event settings.</value>
            public EventSettingsInfo EventSettings { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
