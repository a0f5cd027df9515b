/*
 * Code-behind for the counter TV screen settings view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	/// <summary>
	/// Interaction logic for CounterTvScreenConfigurationView.xaml
	/// </summary>
	public partial class CounterTvScreenConfigurationView : UserControl
	{
		public CounterTvScreenConfigurationView()
		{
			InitializeComponent();
		}
	}
}
