using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// Interaction logic for TvPlaylistItemView.xaml
    /// </summary>
    public partial class TvPlaylistItemView : UserControl
    {
        public TvPlaylistItemView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens this row in the playlist's item editor; the playlist is the data context of the
        /// nearest enclosing element that holds one.
        /// </summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            for (DependencyObject element = this; element != null; element = VisualTreeHelper.GetParent(element))
            {
                if (element is FrameworkElement frameworkElement && frameworkElement.DataContext is PlaylistDetailViewModel playlist)
                {
                    playlist.EditPlayListItem((TvPlaylistItemViewModel)DataContext);
                    return;
                }
            }
        }
    }
}
