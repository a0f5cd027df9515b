/*
 * Code-behind for the import settings user control, whose whole layout comes from its XAML.
 */
using MahApps.Metro.Controls;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Import
{
    /// <summary>
    /// Interaction logic for ImportSettingsView.xaml
    /// </summary>
    public partial class ImportSettingsView : UserControl
    {
        public ImportSettingsView()
        {
            // Without this call the controls declared in the XAML are never created.
            InitializeComponent();
        }
    }
}
