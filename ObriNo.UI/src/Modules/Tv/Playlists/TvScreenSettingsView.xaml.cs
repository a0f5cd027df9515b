/*
 * A user control whose code only loads its XAML markup, with no logic of its own.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// Interaction logic for TvScreenSettingsView.xaml
    /// </summary>
    public partial class TvScreenSettingsView : UserControl
    {
        public TvScreenSettingsView()
        {
            // Builds the elements declared in the markup; without this call the control stays
            // empty.
            InitializeComponent();
        }
    }
}
