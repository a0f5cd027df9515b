/*
 * Notification payload with a constant Key and an error message held as text.
 */
namespace ObriNoService.Contracts.Notification.Incidents
{
    public class IncidentManagementDisconnected
    {
        public const string Key = "N_INCDTMGMTDSCNT";

        public string Error { get; set; }
    }
}
