/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Penalties
{
    /// <summary>
    /// Interaction logic for PenaltySchemeSettingsView.xaml
    /// </summary>
    public partial class PenaltySchemeSettingsView : UserControl
    {
        public PenaltySchemeSettingsView()
        {
            // Builds the elements declared in the XAML; without this call the control would show
            // nothing.
            InitializeComponent();
        }
    }
}
