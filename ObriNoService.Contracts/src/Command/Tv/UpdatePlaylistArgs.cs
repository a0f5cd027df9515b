using ObriNoService.Contracts.Dto.Tv;

namespace ObriNoService.Contracts.Command.Tv
{
    /// <summary>
    /// Updates a playlist in the TV configuration
    /// </summary>
    public class UpdatePlaylistArgs : CommandArgsBase<UpdatePlaylistArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdatePlaylist command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDTVPLYLST";
        
        /// <summary>
        /// Identifier of the playlist to update
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// The name of the tv playlist
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The items to be played
        /// </summary>
        public TvPlaylistItemInfo[] Items { get; set; }

        /// <summary>
        /// If true, the playlist will not be shown in user lists
        /// </summary>
        public bool Archived { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a UpdatePlaylist command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdatePlaylist command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
