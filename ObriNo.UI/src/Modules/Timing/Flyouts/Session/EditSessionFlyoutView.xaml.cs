using System.Windows.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    /// <summary>
    /// Interaction logic for EditSessionFlyoutView.xaml
    /// </summary>
    public partial class EditSessionFlyoutView
    {
        public EditSessionFlyoutView()
        {
        }
    }
}
