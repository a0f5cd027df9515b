using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// Interaction logic for PlaylistsTvView.xaml
    /// </summary>
    public partial class PlaylistsTvView : UserControl
    {
        public PlaylistsTvView()
        {
            InitializeComponent();
        }
    }
}
