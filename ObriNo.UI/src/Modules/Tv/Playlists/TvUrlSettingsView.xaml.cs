using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// Interaction logic for TvUrlSettingsView.xaml
    /// </summary>
    public partial class TvUrlSettingsView : UserControl
    {
        public TvUrlSettingsView()
        {
            InitializeComponent();
        }
    }
}
