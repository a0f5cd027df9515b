/*
 * Notification payload with a constant Key and a single TV playlist id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TvPlayListAdded
    {
        public const string Key = "N_ADDTVPLYLST";

        public int TvPlaylistId { get; set; }
    }
}
