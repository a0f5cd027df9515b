/*
 * Code-behind for a WPF user control; its constructor builds the XAML content and adds no logic.
 */
using ObriNo.UI.Controls;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Startup
{
    public partial class StartupView : UserControl
    {
        public StartupView()
        {
            InitializeComponent();
        }
    }
}
