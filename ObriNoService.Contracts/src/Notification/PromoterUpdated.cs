/*
 * Notification payload with a constant Key, a promoter id and its new PromoterInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class PromoterUpdated
    {
        public const string Key = "N_UODPRMTR";

        public int PromoterId { get; set; }
        public PromoterInfo NewPromoterInfo { get; set; }
    }
}
