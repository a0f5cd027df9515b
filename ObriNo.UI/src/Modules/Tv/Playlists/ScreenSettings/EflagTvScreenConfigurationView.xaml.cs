/*
 * Code-behind for the eflag TV screen settings view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	/// <summary>
	/// Interaction logic for EflagTvScreenConfigurationView.xaml
	/// </summary>
	public partial class EflagTvScreenConfigurationView : UserControl
	{
		public EflagTvScreenConfigurationView()
		{
			InitializeComponent();
		}
	}
}
