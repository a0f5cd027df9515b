/*
 * Notification payload with a constant Key, a kart id and a service item id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class KartItemServiced
    {
        public const string Key = "N_KARTITMSRVC";

        public int KartId { get; set; }
        public int ServiceItemId { get; set; }
    }
}
