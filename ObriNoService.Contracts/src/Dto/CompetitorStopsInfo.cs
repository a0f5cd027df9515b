/*
 * Summarises a competitor's stops: number and colours, a stop count and a separate has-stops flag,
 * the best and last stop, and an average time that may be null.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    public class CompetitorStopsInfo
    {
        public int EventCompetitorId {get; set;}
        public string Number {get; set;}
        public string Name {get; set;}

        public string NumberFgColour {get; set;}
        public string NumberBgColour {get; set;}


        public int TotalStops { get; set; }
        public bool HasStops { get; set; }

        public Stop BestStop {get;set; }
        public Stop LastStop { get; set; }
        public TimeStamp? AverageStopTime { get; set; }
        /// <summary>
        /// A stop pairs the lap it was on with a duration that may be null.
        /// </summary>
        public class Stop
        {
            public TimeStamp? Duration { get; set; }
            public int Lap { get; set; }
        }
    }
}
