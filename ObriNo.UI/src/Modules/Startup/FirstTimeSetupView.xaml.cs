/*
 * Code-behind for a WPF user control whose constructor only loads the layout declared in its XAML.
 */
using ObriNo.UI.Controls;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Startup
{
    public partial class FirstTimeSetupView : UserControl
    {
        public FirstTimeSetupView()
        {
            InitializeComponent();
        }
    }
}
