using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Loads one merge by its id.
    /// </summary>
    public class GetMergeArgs : CommandArgsBase<GetMergeArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETMERG";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Gets or sets the id of the merge to load.
        /// </summary>
        /// <value>The id of the merge to load.</value>
        public int MergeId { get; set; }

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
            /// Gets or sets the merge.
            /// </summary>
            /// <value>The merge.</value>
            public MergeInfo Merge { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
