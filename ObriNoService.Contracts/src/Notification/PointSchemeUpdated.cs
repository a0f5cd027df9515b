/*
 * Notification payload with a constant Key, a point scheme id and its new PointSchemeInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class PointSchemeUpdated
    {
        public const string Key = "N_UPDPTSCHM";

        public int PointSchemeId { get; set; }
        public PointSchemeInfo NewPointSchemeInfo { get; set; }
    }
}
