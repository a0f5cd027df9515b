using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// Interaction logic for PlaylistDetailView.xaml
    /// </summary>
    // ReSharper disable once RedundantExtendsListEntry
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public partial class PlaylistDetailView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlaylistDetailView"/> class.
        /// </summary>
        public PlaylistDetailView()
        {
            // Creates the named elements that Caliburn.Micro matches to view model members by
            // x:Name, such as Save, Items and ItemDetails.
            InitializeComponent();
        }
    }
}
