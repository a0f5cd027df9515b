/*
 * Code-behind whose only work is loading the control's XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    public partial class FlagView : UserControl
    {
        public FlagView()
        {
            InitializeComponent();
        }
    }
}
