/*
 * WPF user-control code-behind whose only work is loading its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    public partial class PenaltiesPanelView : UserControl
    {
        public PenaltiesPanelView()
        {
            // Loads the XAML-declared content; without this call the control shows nothing.
            InitializeComponent();
        }
    }
}
