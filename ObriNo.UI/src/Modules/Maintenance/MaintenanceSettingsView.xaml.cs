/*
 * Code-behind whose constructor builds this view's controls from its paired XAML markup.
 */
using System.Windows;

namespace ObriNo.UI.Modules.Maintenance
{
    public partial class MaintenanceSettingsView
    {
        public MaintenanceSettingsView()
        {
            InitializeComponent();
        }
    }
}
