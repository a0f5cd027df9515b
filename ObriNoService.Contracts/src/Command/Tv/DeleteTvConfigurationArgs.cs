namespace ObriNoService.Contracts.Command.Tv
{
    /// <summary>
    /// Arguments for the DELTVCFG command. The configuration to remove is identified only by its
    /// ID.
    /// </summary>
    public class DeleteTvConfigurationArgs : CommandArgsBase<DeleteTvConfigurationArgs.Response>
    {
        /// <summary>
        /// The integer ID of the DeleteTvConfiguration command.
        /// </summary>
        /// 
        public static readonly string Command = "DELTVCFG";

        /// <summary>
        /// The id of the TV Configuration to be deleted
        /// </summary>
        public int TvConfigurationId { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a DeleteTvConfiguration command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the DeleteTvConfiguration command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
