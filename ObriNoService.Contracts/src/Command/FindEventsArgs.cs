using System;

using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Lists events, optionally limited by a date range; either bound may be left null to leave
    /// that side open.
    /// </summary>
    public class FindEventsArgs : CommandArgsBase<FindEventsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "FINDEVTS";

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
            /// Echoes the request code so replies to this search can be told apart from session
            /// searches.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets a list of available events.
            /// </summary>
            /// <value>The events.</value>
            public EventListInfo[] Events { get; set; }


            #endregion Properties

        }

        #endregion Responses

    }
}
