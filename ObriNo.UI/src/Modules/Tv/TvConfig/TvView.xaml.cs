using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.TvConfig
{
    /// <summary>
    /// Interaction logic for TvView.xaml
    /// </summary>
    public partial class TvView : UserControl
    {
        public TvView()
        {
            InitializeComponent();
        }
    }
}
