/*
 * Code-behind for a WPF user control. Its constructor loads the XAML markup and the class adds
 * nothing else.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Displays
{
    /// <summary>
    /// Interaction logic for FlagPointSettingsView.xaml
    /// </summary>
    public partial class FlagPointSettingsView : UserControl
    {
        public FlagPointSettingsView()
        {
            InitializeComponent();
        }
    }
}
