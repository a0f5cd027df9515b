/*
 * Notification payload with a constant Key, a kart id and its new KartInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class KartUpdated
    {
        public const string Key = "N_UPDKART";

        public int KartId { get; set; }
        public KartInfo NewKartInfo { get; set; }
    }
}
