/*
 * Notification payload with a constant Key, a track record id and its new TrackRecordInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class TrackRecordUpdated
    {
        public const string Key = "N_UPDTRKRCD";

        public int TrackRecordId { get; set; }
        public TrackRecordInfo NewTrackRecordInfo { get; set; }
    }
}
