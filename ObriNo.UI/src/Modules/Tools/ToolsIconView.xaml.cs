using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tools
{
    /// <summary>
    /// Interaction logic for ToolsIconView.xaml
    /// </summary>
    public partial class ToolsIconView : UserControl
    {
        public ToolsIconView()
        {
            // Builds the element tree from ToolsIconView.xaml; without this call the control shows
            // nothing.
            InitializeComponent();
        }
    }
}
