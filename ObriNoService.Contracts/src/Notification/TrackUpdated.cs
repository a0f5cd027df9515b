/*
 * Notification payload with a constant Key, a track id and its new TrackInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class TrackUpdated
    {
        public const string Key = "N_UPDTRK";

        public int TrackId { get; set; }
        public TrackInfo NewTrackInfo { get; set; }
    }
}
