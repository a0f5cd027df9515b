/*
 * Code-behind for a WPF user control whose content is defined entirely in its XAML markup.
 */
namespace ObriNo.UI.Modules.Tv.Playlists
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for TvImageSettingsView.xaml
    /// </summary>
    public partial class TvImageSettingsView : UserControl
    {
        public TvImageSettingsView()
        {
            // Loads the XAML content; named elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
