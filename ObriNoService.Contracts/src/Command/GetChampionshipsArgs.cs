using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Lists championships; archived ones are left out unless IncludeArchived is set.
    /// </summary>
    public class GetChampionshipsArgs : CommandArgsBase<GetChampionshipsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCHAMPS";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether to include archived championships.
        /// </summary>
        /// <value><c>true</c> to include archived championships; otherwise, <c>false</c>.</value>
        public bool IncludeArchived { get; set; }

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
            /// Carries the championships that match the archive filter.
            /// </summary>
            public ChampionshipInfo[] Championships { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
