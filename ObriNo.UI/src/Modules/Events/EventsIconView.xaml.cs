namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for EventsIconView.xaml
    /// </summary>
    public partial class EventsIconView
    {
    }
}
