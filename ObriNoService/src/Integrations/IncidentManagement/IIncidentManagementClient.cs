namespace ObriNoService.Integrations.IncidentManagement
{
    /// <summary>
    /// The link to the incident management system that decides penalties for events booked
    /// through Forms.
    /// </summary>
    public interface IIncidentManagementClient
    {
        /// <summary>
        /// Asks for the event's incident decisions to be followed from now on.
        /// </summary>
        void RegisterForIncidentChanges(int eventId);
    }
}
