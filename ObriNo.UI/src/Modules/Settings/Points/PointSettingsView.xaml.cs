using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Points
{
    /// <summary>
    /// Interaction logic for PointSettingsView.xaml
    /// </summary>
    public partial class PointSettingsView : UserControl
    {
        public PointSettingsView()
        {
        }
    }
}
