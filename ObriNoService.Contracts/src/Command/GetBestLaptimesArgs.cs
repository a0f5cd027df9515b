using System;

using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches best lap times; every filter is optional, and a null filter leaves that criterion
    /// unrestricted.
    /// </summary>
    public class GetBestLaptimesArgs : CommandArgsBase<GetBestLaptimesArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETBESTLAPS";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the track id. Use this to filter the provided list of results.
        /// </summary>
        /// <value>The track id.</value>
        public int? TrackId { get; set; }

        /// <summary>
        /// Gets or sets the race class id. Use this to filter the provided list of results.
        /// </summary>
        /// <value>The race class id.</value>
        public int? RaceClassId { get; set; }

        /// <summary>
        /// Gets or sets the sub class. Use this to filter the provided list of results.
        /// </summary>
        /// <value>The sub class.</value>
        public string SubClass { get; set; }

        /// <summary>
        /// Gets or sets the date range filter from.
        /// </summary>
        /// <value>From date.</value>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Gets or sets the date range filter to.
        /// </summary>
        /// <value>To date.</value>
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Gets or sets the maximum rows.
        /// </summary>
        /// <value>The maximum rows.</value>
        public int? MaxRows { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code; IsMultiClass tells the caller whether the returned laps
            /// span more than one class.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets a value indicating whether this instance is multi class.
            /// </summary>
            /// <value><c>true</c> if this instance is multi class; otherwise, <c>false</c>.</value>
            public bool IsMultiClass { get; set; }

            /// <summary>
            /// Gets or sets a list best lap times.
            /// </summary>
            /// <value>A list of best lap times.</value>
            public BestLaptimeInfo[] BestLaps { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
