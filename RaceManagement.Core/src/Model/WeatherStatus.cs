/*
 * Plain holder for the weather, an optional temperature and the track condition.
 */
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model
{
    public class WeatherStatus
    {
        public Weather Weather { get; set; }

        public int? Temperature { get; set; }

        public TrackCondition TrackCondition { get; set; }
    }
}
