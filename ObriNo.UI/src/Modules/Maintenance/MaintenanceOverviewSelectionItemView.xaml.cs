/*
 * Code-behind for a WPF UserControl, declared partial so other declarations of the class can add
 * members.
 */
using System.Windows.Controls;
using MahApps.Metro.Controls;
namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for MaintenanceOverviewSelectionItemView.xaml
    /// </summary>
    public partial class MaintenanceOverviewSelectionItemView : UserControl
    {
        /// <summary>
        /// An empty constructor, so construction does only what the UserControl base constructor
        /// does.
        /// </summary>
        public MaintenanceOverviewSelectionItemView()
        {
        }
    }
}
