using System.Windows.Controls;

namespace ObriNo.UI.Modules.Records
{
    /// <summary>
    /// Interaction logic for RecordsModuleView.xaml
    /// </summary>
    public partial class RecordsModuleView : UserControl
    {
        public RecordsModuleView()
        {
            InitializeComponent();
        }
    }
}
