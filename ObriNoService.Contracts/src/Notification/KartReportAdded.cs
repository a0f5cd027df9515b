/*
 * Notification payload with a constant Key and only a kart id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class KartReportAdded
    {
        public const string Key = "N_ADKTRPT";

        public int KartId { get; set; }
    }
}
