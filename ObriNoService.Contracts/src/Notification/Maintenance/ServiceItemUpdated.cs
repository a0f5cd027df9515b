/*
 * Maintenance notification payload with a constant Key and a service item id.
 */
namespace ObriNoService.Contracts.Notification.Maintenance
{
    public class ServiceItemUpdated
    {
        public const string Key = "N_UPDSREVITM";

        public int ServiceItemId { get; set; }
    }
}
