/*
 * Notification payload with a constant Key, a promoter id and its new PromoterInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class PromoterAdded
    {
        public const string Key = "N_ADDPRMTR";

        public int PromoterId { get; set; }
        public PromoterInfo NewPromoterInfo { get; set; }
    }
}
