/*
 * Code-behind for a WPF user control. Its constructor only calls InitializeComponent, so the
 * layout and bindings come from the markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for PrintCircuitSafetyCheckOptionsView.xaml
    /// </summary>
    public partial class PrintCircuitSafetyCheckOptionsView : UserControl
    {
        public PrintCircuitSafetyCheckOptionsView()
        {
            InitializeComponent();
        }
    }
}
