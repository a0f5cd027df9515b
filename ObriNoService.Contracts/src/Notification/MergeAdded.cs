/*
 * Notification payload with a constant Key, an event id and a merge id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class MergeAdded
    {
        public const string Key = "N_ADDMERG";

        public int EventId { get; set; }
        public int MergeId { get; set; }
    }
}
