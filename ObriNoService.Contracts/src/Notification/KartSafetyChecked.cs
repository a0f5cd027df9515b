/*
 * Notification payload with a constant Key and a single kart id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class KartSafetyChecked
    {
        public const string Key = "N_KARTSFTYCHK";

        public int KartId { get; set; }
    }
}
