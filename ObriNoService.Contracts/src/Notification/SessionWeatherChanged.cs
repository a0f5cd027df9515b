/*
 * Notification payload with a constant Key, a session id and its WeatherStatusInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class SessionWeatherChanged
    {
        public const string Key = "N_SESWEACHG";

        public int SessionId { get; set; }
        public WeatherStatusInfo WeatherStatus { get; set; }
    }
}
