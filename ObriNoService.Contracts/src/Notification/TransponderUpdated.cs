/*
 * Notification payload with a constant Key, a transponder id and a new long number.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TransponderUpdated
    {
        public const string Key = "N_UPDTXP";

        public int TransponderId { get; set; }
        public int NewLongNumber { get; set; }
    }
}
