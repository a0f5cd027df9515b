/*
 * Data holder giving one event's session count and integer points.
 */
namespace ObriNoService.Contracts.Dto
{
    public class EventAttendanceInfo
    {
        public int EventId { get; set; }

        public int SessionCount { get; set; }

        public int Points { get; set; }
    }
}
