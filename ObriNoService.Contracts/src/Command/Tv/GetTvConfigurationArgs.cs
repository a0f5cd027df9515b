using ObriNoService.Contracts.Dto.Tv;

namespace ObriNoService.Contracts.Command.Tv
{
    /// <summary>
    /// Get the TV configuration that matches a device.
    ///
    /// Each configuration defines the details needed to run the software on a group of computers at a location
    /// for on-track TV broadcast.
    /// </summary>
    public class GetTvConfigurationArgs : CommandArgsBase<GetTvConfigurationArgs.Response>
    {
        /// <summary>
        /// The integer ID of the GetTvConfiguration command.
        /// </summary>
        /// 
        public static readonly string Command = "GETTVCFG";

        /// <summary>
        /// Device ip to find specific details for
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Device mac to find specific details for
        /// </summary>
        public string MacAddress { get; set; }

        /// <summary>
        /// Device hostname to find specific details for
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// Device screen id for windows remote desktop connection
        /// </summary>
        public string ScreenId { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a GetTvConfiguration command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the GetTvConfiguration command.
            /// </summary>
            /// 
            public override string CommandId => Command;

            /// <summary>
            /// The found config
            /// </summary>
            public TvConfigurationInfo Config { get; set; }
        }
    }
}
