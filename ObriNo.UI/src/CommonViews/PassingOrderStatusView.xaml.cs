/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    public partial class PassingOrderStatusView : UserControl
    {
        public PassingOrderStatusView()
        {
            InitializeComponent();
        }
    }
}
