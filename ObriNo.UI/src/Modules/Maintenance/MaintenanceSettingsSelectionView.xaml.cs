/*
 * Code-behind whose constructor only loads this view's layout from its XAML markup through
 * InitializeComponent.
 */
using System.Windows;

namespace ObriNo.UI.Modules.Maintenance
{
    public partial class MaintenanceSettingsSelectionView
    {
        public MaintenanceSettingsSelectionView()
        {
            InitializeComponent();
        }
    }
}
