namespace ObriNo.UI.Shell
{
    /// <summary>
    /// The state of the connection to incident management.
    /// </summary>
    public class IncidentManagementStatusViewModel : DisplayViewModel
    {
        public IncidentManagementStatusViewModel()
        {
            Type = "Incident Management";
            Name = "Incident Management";
        }
    }
}
