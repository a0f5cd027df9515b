/*
 * Code-behind for a WPF UserControl whose constructor body is empty; the partial class adds no
 * members.
 */
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
    /// <summary>
    /// Interaction logic for LiveTvScreenConfigurationView.xaml
    /// </summary>
    public partial class LiveTvScreenConfigurationView : UserControl
    {
        public LiveTvScreenConfigurationView()
        {
        }
    }
}
