using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Fetches every lap of one session, together with the number of sectors per lap.
    /// </summary>
    public class GetLapsArgs : CommandArgsBase<GetLapsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETLAPS";

        #endregion Constants

        #region Properties

        public int SessionId { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request code; NumberOfSectors gives how many sector times each lap can
            /// hold.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the number of sectors per lap.
            /// </summary>
            /// <value>The number of sectors per lap.</value>
            public int NumberOfSectors { get; set; }

            /// <summary>
            /// Gets or sets the laps of the session.
            /// </summary>
            /// <value>The laps.</value>
            public LapInfo[] Laps { get; set; }


            #endregion Properties

        }

        #endregion Responses

    }
}
