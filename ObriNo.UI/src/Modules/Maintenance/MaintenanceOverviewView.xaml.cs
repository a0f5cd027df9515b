/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
	public partial class MaintenanceOverviewView : UserControl
    {
		public MaintenanceOverviewView()
		{
			// Without this call, the content declared in the markup is never created.
			this.InitializeComponent();
		}
    }
}
