/*
 * Code-behind for the leaderboard TV screen settings view; its constructor only loads the XAML
 * layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
	/// <summary>
	/// Interaction logic for LeaderboardTvScreenConfigurationView.xaml
	/// </summary>
	public partial class LeaderboardTvScreenConfigurationView : UserControl
	{
		public LeaderboardTvScreenConfigurationView()
		{
			InitializeComponent();
		}
	}
}
