/*
 * Data holder for a named break belonging to an event, with start and end DateTimes.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    public class BreakInfo
    {
        public int Id { get; set; }
        public int EventId { get; set; }
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
