using System;

using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Lists sessions, optionally limited by a date range; a null bound leaves that side of the
    /// range open.
    /// </summary>
    public class FindSessionsArgs : CommandArgsBase<FindSessionsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "FINDSES";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the (optional) from date of the date range filter.
        /// </summary>
        /// <value>The from date.</value>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Gets or sets the (optional) to date of the date range filter.
        /// </summary>
        /// <value>To date.</value>
        public DateTime? ToDate { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code so replies pair with this session search.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets a list of available sessions.
            /// </summary>
            /// <value>The sessions.</value>
            public SessionInfo[] Sessions { get; set; }


            #endregion Properties

        }

        #endregion Responses

    }
}
