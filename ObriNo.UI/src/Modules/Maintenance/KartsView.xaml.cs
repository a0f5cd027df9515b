using Caliburn.Micro;
using RaceManagement.Core;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance {
	/// <summary>
	/// Interaction logic for KartsView.xaml
	/// </summary>
	public partial class KartsView : UserControl {
		public KartsView() {
			// Creates AddKart, ShowArchived and the rest, which Caliburn.Micro binds to same-named
			// view model members.
			InitializeComponent();
		}
	}
}
