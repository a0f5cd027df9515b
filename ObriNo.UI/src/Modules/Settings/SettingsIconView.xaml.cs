using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings
{
    /// <summary>
    ///     Interaction logic for SettingsIconView.xaml
    /// </summary>
    public partial class SettingsIconView
          : UserControl
    {
        public SettingsIconView()
        {
            // Loads the XAML markup; the view holds no other logic.
            InitializeComponent();
        }
    }
}
