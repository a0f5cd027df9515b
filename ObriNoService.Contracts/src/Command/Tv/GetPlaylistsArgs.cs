using ObriNoService.Contracts.Dto.Tv;

namespace ObriNoService.Contracts.Command.Tv
{
    /// <summary>
    /// Get the list of playlists.
    /// </summary>
    public class GetPlaylistsArgs : CommandArgsBase<GetPlaylistsArgs.Response>
    {
        /// <summary>
        /// The integer ID of the GetPlaylists command.
        /// </summary>
        /// 
        public static readonly string Command = "GETTVPLYLSTS";

        /// <summary>
        /// Response object to acknowledge execution of a GetPlaylists command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the GetPlaylists command.
            /// </summary>
            /// 
            public override string CommandId => Command;

            /// <summary>
            /// The playlists that the command returns. This property is set on the response and is
            /// not sent in the request.
            /// </summary>
            public TvPlaylistInfo[] PlayLists { get; set; }
        }
    }
}
