/*
 * Code-behind for a WPF user control; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Shell
{
    public partial class RMonitorDisplayView : UserControl
    {
        public RMonitorDisplayView()
        {
            InitializeComponent();
        }
    }
}
