using System;

using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches the competitors of a championship together with the events that make it up.
    /// </summary>
    public class GetChampionshipCompetitorsArgs : CommandArgsBase<GetChampionshipCompetitorsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCHAMPCOMPS";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the championship to retrieve competitors from.
        /// </summary>
        /// <value>The id of the championship.</value>
        public int ChampionshipId { get; set; }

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
            /// Gets or sets a list of events that are part of the championship.
            /// </summary>
            /// <value>The events.</value>
            public ChampionshipEventInfo[] Events { get; set; }

            /// <summary>
            /// Gets or sets the competitors.
            /// </summary>
            /// <value>The competitors.</value>
            public ChampionshipCompetitorInfo[] Competitors { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }

    /// <summary>
    /// Championship Event Information.
    /// </summary>
    /// <remarks>
    /// Information concerning an event that is part of a championship.
    /// </remarks>
    public class ChampionshipEventInfo
    {

        #region Properties

        /// <summary>
        /// Gets or sets the id of the event.
        /// </summary>
        /// <value>The id of the event.</value>
        public int EventId { get; set; }

        /// <summary>
        /// Gets or sets the name of the event.
        /// </summary>
        /// <value>The name of the event.</value>
        public string EventName { get; set; }

        /// <summary>
        /// Gets or sets the date of the event.
        /// </summary>
        /// <value>The event date.</value>
        public DateTime EventDate { get; set; }

        #endregion Properties

    }
}
