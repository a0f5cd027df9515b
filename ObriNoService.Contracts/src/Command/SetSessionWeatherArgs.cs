/*
 * Sets the weather for one session using a WeatherStatusInfo from the Dto namespace. The reply has
 * no data of its own and reports the same command code.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class SetSessionWeatherArgs : CommandArgsBase<SetSessionWeatherArgs.Response>
    {
        public int SessionId { get; set; }
        public WeatherStatusInfo Weather { get; set; }

        public static readonly string Command = "SETSESWEA";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetSessionWeatherArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
