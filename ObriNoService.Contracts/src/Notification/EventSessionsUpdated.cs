/*
 * Notification payload with a constant Key, an event id and an array of session ids.
 */
namespace ObriNoService.Contracts.Notification
{
    public class EventSessionsUpdated
    {
        public const string Key = "N_UPDEVTSES";

        public int EventId { get; set; }
        public int[] SessionIds { get; set; }
    }
}
