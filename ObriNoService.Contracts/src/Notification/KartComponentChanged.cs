/*
 * Notification payload with a constant Key, a kart id and a component id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class KartComponentChanged
    {
        public const string Key = "N_KARTCMPCHG";

        public int KartId { get; set; }
        public int KartComponentId { get; set; }
    }
}
