/*
 * Notification payload with a constant Key, event and merge ids, and a championship-round flag.
 */
namespace ObriNoService.Contracts.Notification
{
    public class MergeResultChanged
    {
        public const string Key = "N_UPDMERGRES";

        public int EventId { get; set; }
        public int MergeId { get; set; }
        public bool IsChampRound { get; set; }
    }
}
