/*
 * Notification payload with a constant Key, an event id and a merge id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class MergeDeleted
    {
        public const string Key = "N_MERGEDEL";

        public int EventId { get; set; }
        public int MergeId { get; set; }
    }
}
