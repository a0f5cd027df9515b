using System.Windows.Controls;

namespace ObriNo.UI.Modules.Records
{
    /// <summary>
    /// Interaction logic for RecordsIconView.xaml
    /// </summary>
    public partial class RecordsIconView : UserControl
    {
        public RecordsIconView()
        {
            InitializeComponent();
        }
    }
}
