using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for MechanicView.xaml
    /// </summary>
    public partial class MechanicView : UserControl
    {
        public MechanicView()
        {
            InitializeComponent();
        }
    }
}
