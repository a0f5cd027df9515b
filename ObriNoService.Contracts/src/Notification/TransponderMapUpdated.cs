/*
 * Notification payload with a constant Key, pairing a kart number string with a transponder id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TransponderMapUpdated
    {
        public const string Key = "N_TXMAPUPD";

        public string KartNumber { get; set; }
        public int TransponderId { get; set; }
    }
}
