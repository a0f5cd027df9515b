/*
 * Notification payload with a constant Key and a single TV configuration id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TvConfigurationDeleted
    {
        public const string Key = "N_DELTVCFG";

        public int TvConfigId { get; set; }
    }
}
