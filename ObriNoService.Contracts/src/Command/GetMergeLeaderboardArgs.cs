/*
 * Asks for a merge leaderboard, with a single Team flag as input; the nested Response returns a
 * name together with the merged result rows.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetMergeLeaderboardArgs : CommandArgsBase<GetMergeLeaderboardArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETMERGLDBD";

        #endregion Constants

        #region Properties

        /// <summary>
        /// The only input; no merge or event id is sent with it.
        /// </summary>
        public bool Team { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            public override string CommandId => Command;

            public string Name { get; set; }

            public MergeResultInfo[] MergeResult { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
