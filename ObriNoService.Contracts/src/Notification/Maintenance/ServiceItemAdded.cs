/*
 * Maintenance notification payload with a constant Key and a service item id.
 */
namespace ObriNoService.Contracts.Notification.Maintenance
{
    public class ServiceItemAdded
    {
        public const string Key = "N_ADDSREVITM";

        public int ServiceItemId { get; set; }
    }
}
