/*
 * Notification payload with a constant Key and a single TV configuration id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TvConfigurationUpdated
    {
        public const string Key = "N_UPDTVCFG";

        public int TvConfigId { get; set; }
    }
}
