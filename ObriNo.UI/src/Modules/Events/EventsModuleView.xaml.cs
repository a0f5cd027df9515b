namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for EventsModuleView.xaml
    /// </summary>
    public partial class EventsModuleView
    {}
}
