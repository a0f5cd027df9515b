using ObriNoService.Contracts.Dto.Tv;

namespace ObriNoService.Contracts.Command.Tv
{
    /// <summary>
    /// Add a playlist to the TV configuration
    /// </summary>
    public class AddPlaylistArgs : CommandArgsBase<AddPlaylistArgs.Response>
    {
        /// <summary>
        /// The integer ID of the AddPlaylist command.
        /// </summary>
        /// 
        public static readonly string Command = "ADDTVPLYLST";
        
        /// <summary>
        /// The name of the tv playlist
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The items to be played
        /// </summary>
        public TvPlaylistItemInfo[] Items { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a AddPlaylist command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the AddPlaylist command.
            /// </summary>
            /// 
            public override string CommandId => Command;
            
            /// <summary>
            /// The created playlist id
            /// </summary>
            public int TvPlaylistId { get; set; }
        }
    }
}
