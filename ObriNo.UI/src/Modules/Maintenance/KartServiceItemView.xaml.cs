using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for KartServiceItemView.xaml
    /// </summary>
    public partial class KartServiceItemView : UserControl
    {
        public KartServiceItemView()
        {
            InitializeComponent();
        }
    }
}
