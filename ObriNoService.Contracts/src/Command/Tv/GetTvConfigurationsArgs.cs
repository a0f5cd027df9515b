using ObriNoService.Contracts.Dto.Tv;

namespace ObriNoService.Contracts.Command.Tv
{
    /// <summary>
    /// Get the list of configurations.
    /// </summary>
    public class GetTvConfigurationsArgs : CommandArgsBase<GetTvConfigurationsArgs.Response>
    {
        /// <summary>
        /// The integer ID of the GetTvConfigurations command.
        /// </summary>
        /// 
        public static readonly string Command = "GETTVCFGS";

        /// <summary>
        /// Response object to acknowledge execution of a GetTvConfigurations command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the GetTvConfigurations command.
            /// </summary>
            /// 
            public override string CommandId => Command;

            /// <summary>
            /// The TV configurations that the command returns. This property is set on the
            /// response, and the request carries no filter.
            /// </summary>
            public TvConfigurationInfo[] Configs { get; set; }
        }
    }
}
