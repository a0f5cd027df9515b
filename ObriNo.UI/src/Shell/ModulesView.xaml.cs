/*
 * Code-behind that only loads the control's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Shell
{
    public partial class ModulesView : UserControl
    {
        public ModulesView()
        {
            InitializeComponent();
        }
    }
}
