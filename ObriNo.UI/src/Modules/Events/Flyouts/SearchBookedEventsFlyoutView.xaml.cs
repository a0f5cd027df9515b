/*
 * Code-behind for a WPF user control with no logic of its own beyond loading its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
	public partial class SearchBookedEventsFlyoutView : UserControl
	{
		public SearchBookedEventsFlyoutView()
		{
			InitializeComponent();
		}

	}
}
