using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for KartView.xaml
    /// </summary>
    public partial class KartView : UserControl
    {
        public KartView()
        {
            InitializeComponent();
        }
    }
}
