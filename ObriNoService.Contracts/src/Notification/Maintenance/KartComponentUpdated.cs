/*
 * Maintenance notification payload with a constant Key and a component id.
 */
namespace ObriNoService.Contracts.Notification.Maintenance
{
    public class KartComponentUpdated
    {
        public const string Key = "N_UPDKTCOMP";

        public int ComponentId { get; set; }
    }
}
