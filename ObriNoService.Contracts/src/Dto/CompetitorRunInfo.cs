/*
 * One booked run: its booking id, its start time, whether it started, and a duration held as text.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    public class CompetitorRunInfo
    {
        public int           BookingId { get; set; }
        public DateTime      StartTime { get; set; }
        public string        Duration  { get; set; }
        public bool        Started   { get; set; }
    }
}
