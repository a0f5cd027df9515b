using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for MaintenanceIconView.xaml
    /// </summary>
    public partial class MaintenanceIconView : UserControl
    {
        public MaintenanceIconView()
        {
            InitializeComponent();
        }
    }
}
