using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// Interaction logic for PlaylistItemView.xaml
    /// </summary>
    // ReSharper disable once RedundantExtendsListEntry
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public partial class PlayListItemView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlayListItemView"/> class.
        /// </summary>
        public PlayListItemView()
        {
            // Creates AddOrUpdate, RemoveItem, ActivationTypes and Settings, which Caliburn.Micro
            // binds to view model members by their x:Name.
            InitializeComponent();
        }
    }
}
