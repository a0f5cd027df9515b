/*
 * Notification payload with a constant Key, shaped like the kart-assigned payload. It names one
 * kart by number string instead of an array of kart summaries.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TxMappedKartAssigned
    {
        public const string Key = "N_ASGNTXMPKART";

        public int SessionId { get; set; }
        public int EventCompetitorId { get; set; }
        public int RaceCompetitorId { get; set; }
        public string KartNumber { get; set; }
        public bool PersistentAssignment { get; set; }
    }
}
