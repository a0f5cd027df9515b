/*
 * Asks for the weather status of one session by SessionId. The Response shares the command code
 * through CommandId and returns a WeatherStatusInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetSessionWeatherArgs : CommandArgsBase<GetSessionWeatherArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "GETSESWEA";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public WeatherStatusInfo Weather { get; set; }
        }
    }
}
