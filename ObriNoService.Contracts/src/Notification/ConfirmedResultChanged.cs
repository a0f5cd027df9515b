/*
 * Notification payload with a constant Key, event and session ids, and a championship-round flag.
 */
namespace ObriNoService.Contracts.Notification
{
    public class ConfirmedResultChanged
    {
        public const string Key = "N_UPDSESCNFRES";

        public int EventId { get; set; }
        public int SessionId { get; set; }
        public bool IsChampRound { get; set; }
    }
}
