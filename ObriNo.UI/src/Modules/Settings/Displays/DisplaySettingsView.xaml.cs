/*
 * Code-behind for a WPF user control with no logic beyond loading its XAML.
 */
#region

using System.Windows.Controls;

#endregion

namespace ObriNo.UI.Modules.Settings.Displays
{
    /// <summary>
    ///     Interaction logic for DisplaySettingsView.xaml
    /// </summary>
    public partial class DisplaySettingsView : UserControl
    {
        public DisplaySettingsView()
        {
            // Builds the element tree declared in the XAML.
            this.InitializeComponent();
        }
    }
}
