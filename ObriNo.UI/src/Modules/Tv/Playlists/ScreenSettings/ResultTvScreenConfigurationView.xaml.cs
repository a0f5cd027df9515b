/*
 * Only builds the control from its XAML markup when constructed, with no event handlers or state
 * of its own.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
    /// <summary>
    /// Interaction logic for ResultTvScreenConfigurationView.xaml
    /// </summary>
    public partial class ResultTvScreenConfigurationView : UserControl
    {
        public ResultTvScreenConfigurationView()
        {
            InitializeComponent();
        }
    }
}
