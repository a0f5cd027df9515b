using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches how one event competitor is excluded from the meeting, with the comment and the
    /// other sessions the competitor has.
    /// </summary>
    public class GetMeetingExclusionInfoArgs : CommandArgsBase<GetMeetingExclusionInfoArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETMTGEXINF";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the event.
        /// </summary>
        /// <value>The id of the event.</value>
        public int EventId { get; set; }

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
            /// Echoes the request code; ExclusionType is an enum from the core library, and
            /// IsExcluded reports the exclusion separately from it.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the type of the exclusion.
            /// </summary>
            /// <value>The type of the exclusion.</value>
            public ExcludeFromMeetingType ExclusionType { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this competitor is excluded from the meeting running order.
            /// </summary>
            /// <value><c>true</c> if this instance is excluded; otherwise, <c>false</c>.</value>
            public bool IsExcluded { get; set; }

            /// <summary>
            /// Gets or sets the comment.
            /// </summary>
            /// <value>The comment.</value>
            public string Comment { get; set; }

            /// <summary>
            /// Gets or sets the other sessions this competitor has.
            /// </summary>
            /// <value>The competitor sessions.</value>
            public SessionInfo[] CompetitorSessions { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
