/*
 * Flat data holder for a best lap time record. It keeps the track, class, competitor and session
 * ids alongside text copies of the competitor, class, event and session details.
 */
using ObriNo.Core.Model;
using System;

namespace ObriNoService.Contracts.Dto
{
    public class BestLaptimeInfo
    {
        public int TrackId { get; set; }
        public int RaceClassId { get; set; }
        public int RaceCompetitorId { get; set; }
        public int SessionId { get; set; }
        public string CompetitorNumber { get; set; }
        public string CompetitorName { get; set; }
        public string ClassName { get; set; }
        public string ClassCode { get; set; }
        public string SubClass { get; set; }
        /// <summary>
        /// The lap time uses the core TimeStamp type, while WhenSet below is an ordinary DateTime.
        /// </summary>
        public TimeStamp BestLaptime { get; set; }
        public DateTime WhenSet { get; set; }
        public string EventName { get; set; }
        public string SessionName { get; set; }
        public string SessionType { get; set; }
    }
}
