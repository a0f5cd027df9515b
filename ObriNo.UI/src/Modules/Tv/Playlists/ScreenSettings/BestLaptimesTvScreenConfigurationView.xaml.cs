/*
 * Code-behind for the best-laptimes TV screen settings view; its constructor only loads the XAML
 * layout through InitializeComponent.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	/// <summary>
	/// Interaction logic for BestLaptimesTvScreenConfigurationView.xaml
	/// </summary>
	public partial class BestLaptimesTvScreenConfigurationView : UserControl
	{
		public BestLaptimesTvScreenConfigurationView()
		{
			InitializeComponent();
		}
	}
}
