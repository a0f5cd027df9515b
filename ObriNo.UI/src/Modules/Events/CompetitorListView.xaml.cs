using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for CompetitorListView.xaml
    /// </summary>
    public partial class CompetitorListView : UserControl
    {
        public CompetitorListView()
        {
            InitializeComponent();
        }
    }
}
