using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Notification.Models {
	/// <summary>
	/// Interaction logic for SoftwareUpdateView.xaml
	/// </summary>
	public partial class SoftwareUpdateView : UserControl {
		public SoftwareUpdateView() {
			// Named elements must exist before Caliburn.Micro binds ReleaseVersion, InstallUpdate
			// and the rest by name.
			InitializeComponent();
		}
	}
}
