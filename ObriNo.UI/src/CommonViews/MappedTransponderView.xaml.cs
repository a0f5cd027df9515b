using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// Interaction logic for MappedTransponderView.xaml
    /// </summary>
    public partial class MappedTransponderView : UserControl
    {
        public MappedTransponderView()
        {
            InitializeComponent();
        }
    }
}
