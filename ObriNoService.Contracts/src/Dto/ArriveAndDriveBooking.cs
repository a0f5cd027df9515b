/*
 * Data holder for one booking, with ids, competitor name and start time. Duration is free text
 * rather than a TimeSpan, so no format is enforced here.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    public class ArriveAndDriveBooking
    {
        public int BookingId { get; set; }
        public int CompetitorId { get; set; }
        public string CompetitorName { get; set; }
        public DateTime StartTime { get; set; }
        public string Duration { get; set; }
    }
}
