/*
 * Notification payload with a constant Key, a kart id and that kart's KartInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class KartAdded
    {
        public const string Key = "N_KARTADD";

        public int KartId { get; set; }
        public KartInfo NewKartInfo { get; set; }
    }
}
