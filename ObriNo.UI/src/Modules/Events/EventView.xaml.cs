namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for EventView.xaml
    /// </summary>
    public partial class EventView
    {
    }
}
