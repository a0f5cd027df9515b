using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches every timing setting; the request takes no parameters.
    /// </summary>
    public class GetAllSettingsArgs : CommandArgsBase<GetAllSettingsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETALLSTGS";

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
            /// Echoes the request code; IsFirstRun lets the caller tell a first-time setup from a
            /// configured service.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the settings.
            /// </summary>
            /// <value>The settings.</value>
            public TimingSettingInfo[] Settings { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this is the first time timing is being run.
            /// </summary>
            /// <value><c>true</c> if this is the first run; <c>false</c> otherwise.</value>
            public bool IsFirstRun { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
