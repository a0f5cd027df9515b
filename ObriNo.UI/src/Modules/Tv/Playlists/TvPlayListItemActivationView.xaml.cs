/*
 * Constructing the control loads its XAML layout; no handlers, fields or other logic are defined
 * in this code-behind.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// Interaction logic for TvPlayListItemActivationView.xaml
    /// </summary>
    public partial class TvPlayListItemActivationView : UserControl
    {
        public TvPlayListItemActivationView()
        {
            InitializeComponent();
        }
    }
}
