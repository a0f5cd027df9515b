/*
 * Code-behind that only loads this user control's XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    public partial class DriverNotificationOptionView : UserControl
    {
        public DriverNotificationOptionView()
        {
            InitializeComponent();
        }
    }
}
