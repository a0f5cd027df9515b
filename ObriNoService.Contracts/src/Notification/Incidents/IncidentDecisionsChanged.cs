/*
 * Notification payload with a constant Key and a single event id.
 */
namespace ObriNoService.Contracts.Notification.Incidents
{
    public class IncidentDecisionsChanged
    {
        public const string Key = "N_INCDTDSCCHG";

        public int EventId { get; set; }
    }
}
