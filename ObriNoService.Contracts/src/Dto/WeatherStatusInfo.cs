/*
 * Weather, nullable air temperature and track condition; SessionCurrentResult ignores all three
 * when Weather is Unknown.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class WeatherStatusInfo
    {
        public Weather Weather { get; set; }
        public int? AirTemp { get; set; }
        public TrackCondition TrackCondition { get; set; }
    }
}
