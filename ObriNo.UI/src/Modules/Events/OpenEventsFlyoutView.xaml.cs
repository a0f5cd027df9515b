namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for OpenEventsFlyoutView
    /// </summary>
    public partial class OpenEventsFlyoutView
    {
    }
}
