/*
 * Code-behind for the settings module view; the constructor only loads the layout defined in XAML
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings
{
    /// <summary>
    ///     Interaction logic for SettingsModuleView.xaml
    /// </summary>
    public partial class SettingsModuleView
          : UserControl
    {
        public SettingsModuleView()
        {
            InitializeComponent();
        }
    }
}
