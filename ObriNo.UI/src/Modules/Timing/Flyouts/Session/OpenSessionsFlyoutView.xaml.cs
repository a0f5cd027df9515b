namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    /// <summary>
    /// Interaction logic for OpenSessionsFlyoutView.xaml
    /// </summary>
    public partial class OpenSessionsFlyoutView
    {
        public OpenSessionsFlyoutView()
        {
        }
    }
}
