using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Lists an event's competitors; the championship and session filters are optional, and
    /// ShowAllCompetitors widens the list to those without seeding or championship.
    /// </summary>
    public class GetEventCompetitorsArgs : CommandArgsBase<GetEventCompetitorsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETEVTCOMP";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the event.
        /// </summary>
        public int EventId { get; set; }

        /// <summary>
        /// (Optional) Gets or sets the id of the championship to filter competitors on.
        /// </summary>
        /// <value>The id of the championship to filter competitors on.</value>
        public int? ChampionshipId { get; set; }


        /// <summary>
        /// (Optional) Gets or sets the id of the session to filter competitors on.
        /// </summary>
        /// <value>The id of the session to filter on.</value>
        public int? SessionId { get; set; }

        /// <summary>
        /// Return all competitors, even if they don't have a session seeding yet,
        /// and aren't added to a championship.
        /// </summary>
        /// <value><c>true</c> to show all competitors; otherwise, <c>false</c>.</value>
        public bool? ShowAllCompetitors { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code; alongside the competitors the reply carries groups, sub
            /// classes and whether the event is team based.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the competitors.
            /// </summary>
            /// <value>The competitors.</value>
            public EventCompetitorInfo[] Competitors { get; set; }

            /// <summary>
            /// Gets or sets the groups.
            /// </summary>
            /// <value>The groups.</value>
            public CompetitorGroupInfo[] Groups { get; set; }

            /// <summary>
            /// Gets or sets the sub classes.
            /// </summary>
            /// <value>The sub classes.</value>
            public SubClassInfo[] SubClasses { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is team event.
            /// </summary>
            /// <value><c>true</c> if this instance is team event; otherwise, <c>false</c>.</value>
            public bool IsTeamEvent { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
