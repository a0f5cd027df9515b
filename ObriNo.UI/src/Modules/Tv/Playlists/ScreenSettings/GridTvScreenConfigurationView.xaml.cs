using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	/// <summary>
	/// Interaction logic for GridTvScreenConfigurationView.xaml
	/// </summary>
	public partial class GridTvScreenConfigurationView : UserControl
	{
		/// <summary>
		/// View for the grid screen settings, holding heading, delay and list toggle.
		/// </summary>
		public GridTvScreenConfigurationView()
		{
			InitializeComponent();
		}
	}
}
