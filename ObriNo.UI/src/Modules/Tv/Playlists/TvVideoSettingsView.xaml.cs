using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// Interaction logic for TvVideoSettingsView.xaml
    /// </summary>
    public partial class TvVideoSettingsView : UserControl
    {
        public TvVideoSettingsView()
        {
            InitializeComponent();
        }
    }
}
