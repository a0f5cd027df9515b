/*
 * Notification payload with a constant Key and a single TV playlist id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TvPlayListUpdated
    {
        public const string Key = "N_UPDDTVPLYLST";

        public int TvPlaylistId { get; set; }
    }
}
