using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Lists the heat groupings of one event.
    /// </summary>
    public class GetHeatGroupsArgs : CommandArgsBase<GetHeatGroupsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETHTGRPS";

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
            /// Gets or sets the groupings.
            /// </summary>
            /// <value>The groupings.</value>
            public HeatGroupInfo[] Groupings { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
