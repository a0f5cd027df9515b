using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for KartComponentView.xaml
    /// </summary>
    public partial class KartComponentView : UserControl
    {
        public KartComponentView()
        {
            InitializeComponent();
        }
    }
}
