/*
 * Notification payload with a constant Key, a kart id and a report id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class KartReportAcknowledged
    {
        public const string Key = "N_KARTRPTACK";

        public int KartId { get; set; }
        public int KartReportId { get; set; }
    }
}
