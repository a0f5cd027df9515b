using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.TvConfig
{
    /// <summary>
    /// Interaction logic for TvConfigTvView.xaml
    /// </summary>
    public partial class TvConfigTvView : UserControl
    {
        public TvConfigTvView()
        {
            // Loads the XAML; Caliburn.Micro binds the Tvs list and the ActiveItem control by
            // their names.
            InitializeComponent();
        }
    }
}
