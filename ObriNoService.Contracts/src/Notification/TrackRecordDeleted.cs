/*
 * Notification payload with a constant Key and a single track record id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TrackRecordDeleted
    {
        public const string Key = "N_DELTRKRCD";

        public int TrackRecordId { get; set; }
    }
}
