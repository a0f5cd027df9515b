using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Notification.Models {
	/// <summary>
	/// Interaction logic for EflagUpdateView.xaml
	/// </summary>
	public partial class EflagUpdateView : UserControl {
		public EflagUpdateView() {
			// Loads the XAML so Caliburn.Micro can bind each x:Name to a same-named view model
			// member.
			InitializeComponent();
		}
	}
}
