/*
 * Notification payload with a constant Key, a track record id and its new TrackRecordInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class TrackRecordAdded
    {
        public const string Key = "N_ADDTRKRCD";

        public int TrackRecordId { get; set; }
        public TrackRecordInfo NewTrackRecordInfo { get; set; }
    }
}
