using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches competitor counts for one event, in total, as novices, and split by class.
    /// </summary>
    public class GetEventCompetitorInfoArgs : CommandArgsBase<GetEventCompetitorInfoArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETEVTCOMPINF";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Identifies the event whose competitors are counted.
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
            /// Gets or sets the total number of competitors.
            /// </summary>
            /// <value>The total number of competitors.</value>
            public int TotalNumberOfCompetitors { get; set; }

            /// <summary>
            /// Gets or sets the number of novices.
            /// </summary>
            /// <value>The number of novices.</value>
            public int NumberOfNovices { get; set; }

            /// <summary>
            /// Gets or sets the competitors by class.
            /// </summary>
            /// <value>The competitors by class.</value>
            public ClassCompetitorInfo[] CompetitorsByClass { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
