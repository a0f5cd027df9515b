namespace ObriNoService.Contracts.Command.Tv
{
    /// <summary>
    /// Update an existing TV configuration on the server.
    ///
    /// Each configuration defines the details needed to run the software on a group of computers at a location
    /// for on-track TV broadcast.
    /// </summary>
    public class UpdateTvConfigurationArgs : CommandArgsBase<UpdateTvConfigurationArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateTvConfiguration command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDTVCFG";
        
        /// <summary>
        /// The id of the configuration to be updated
        /// </summary>
        public int TvConfigurationId { get; set; }

        ///<summary>
        /// The friendly name of the configuration
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// Playlist id of the playlist that will play for this configuration
        /// </summary>
        public int TvPlaylistId { get; set; }

        /// <summary>
        /// Screen width, blank will default to 1920px
        /// </summary>
        public int? ScreenWidth { get; set; }

        /// <summary>
        /// Screen height, blank will default to 1080px
        /// </summary>
        public int? ScreenHeight { get; set; }

        /// <summary>
        /// Whether the window will be shown with a border around it
        /// </summary>
        public bool ShowBorder { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a UpdateTvConfiguration command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateTvConfiguration command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
