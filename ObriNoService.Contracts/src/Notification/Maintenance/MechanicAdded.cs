/*
 * Maintenance notification payload with a constant Key and a mechanic id.
 */
namespace ObriNoService.Contracts.Notification.Maintenance
{
    public class MechanicAdded
    {
        public const string Key = "N_ADDMECH";

        public int MechanicId { get; set; }
    }
}
