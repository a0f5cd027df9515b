/*
 * Maintenance notification payload with a constant Key and a mechanic id.
 */
namespace ObriNoService.Contracts.Notification.Maintenance
{
    public class MechanicUpdated
    {
        public const string Key = "N_UPDMECH";

        public int MechanicId { get; set; }
    }
}
