/*
 * Code-behind that only loads this user control's XAML layout through InitializeComponent and adds
 * no logic of its own.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
    /// <summary>
    /// Interaction logic for PitstopsTvScreenConfigurationView.xaml
    /// </summary>
    public partial class PitstopsTvScreenConfigurationView : UserControl
    {
        public PitstopsTvScreenConfigurationView()
        {
            InitializeComponent();
        }
    }
}
