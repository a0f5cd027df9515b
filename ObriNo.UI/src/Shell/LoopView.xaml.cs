/*
 * Code-behind with no logic; constructing it loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Shell
{
    public partial class LoopView : UserControl
    {
        public LoopView()
        {
            InitializeComponent();
        }
    }
}
