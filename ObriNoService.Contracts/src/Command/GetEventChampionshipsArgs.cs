/*
 * Requests the championships linked to one event: the event id is the only input, and the nested
 * Response returns one EventChampionshipInfo per championship in an array.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetEventChampionshipsArgs : CommandArgsBase<GetEventChampionshipsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETEVTCHMPS";

        #endregion Constants

        #region Properties

        /// <summary>
        /// A plain int rather than a nullable one, so a request that never sets it sends zero
        /// instead of leaving the value out.
        /// </summary>
        public int EventId { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the championship information.
            /// </summary>
            /// <value>The championship information.</value>
            public EventChampionshipInfo[] Championships { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
