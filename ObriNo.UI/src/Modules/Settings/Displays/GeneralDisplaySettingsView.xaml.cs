/*
 * Code-behind for a WPF user control that adds no behaviour beyond its XAML.
 */
#region

using System.Windows.Controls;
using MahApps.Metro.Controls;

#endregion

namespace ObriNo.UI.Modules.Settings.Displays
{
    /// <summary>
    ///     Interaction logic for GeneralDisplaySettingsView.xaml
    /// </summary>
    public partial class GeneralDisplaySettingsView : UserControl
    {
        public GeneralDisplaySettingsView()
        {
            // Loads the content declared in the XAML before the control is shown.
            this.InitializeComponent();
        }
    }
}
