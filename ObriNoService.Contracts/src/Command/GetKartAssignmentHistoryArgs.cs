/*
 * Requests the kart assignment history of one session. The session id is the only input, and the
 * nested Response returns the history entries as an array of KartAssignmentHistoryInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetKartAssignmentHistoryArgs : CommandArgsBase<GetKartAssignmentHistoryArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETKARTALOCHIST";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Scopes the history to a single session; this request carries no competitor or kart
        /// filter.
        /// </summary>
        public int SessionId { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the history.
            /// </summary>
            /// <value>The history.</value>
            public KartAssignmentHistoryInfo[] History { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
