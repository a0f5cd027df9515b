using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tools.Loops
{
    /// <summary>
    /// Interaction logic for LoopToolsView.xaml
    /// </summary>
    public partial class LoopToolsView : UserControl
    {
        public LoopToolsView()
        {
            // Builds the element tree from LoopToolsView.xaml and sets the fields for Load, Loops,
            // ViewChart and Chart.
            InitializeComponent();
        }
    }
}
