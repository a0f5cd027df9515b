/*
 * Maintenance notification payload with a constant Key and a component id.
 */
namespace ObriNoService.Contracts.Notification.Maintenance
{
    public class KartComponentAdded
    {
        public const string Key = "N_ADDKTCOMP";

        public int ComponentId { get; set; }
    }
}
