/*
 * Code-behind for a WPF UserControl; its constructor has an empty body and this partial class
 * declares no other members.
 */
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
    /// <summary>
    /// Interaction logic for ScoreboardTvScreenConfigurationView.xaml
    /// </summary>
    public partial class ScoreboardTvScreenConfigurationView : UserControl
    {
        public ScoreboardTvScreenConfigurationView()
        {
        }
    }
}
