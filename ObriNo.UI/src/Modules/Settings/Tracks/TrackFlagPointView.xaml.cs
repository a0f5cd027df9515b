using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Tracks
{
    /// <summary>
    /// Interaction logic for TrackFlagPointView.xaml
    /// </summary>
    public partial class TrackFlagPointView : UserControl
    {
        public TrackFlagPointView()
        {
            InitializeComponent();
        }
    }
}
