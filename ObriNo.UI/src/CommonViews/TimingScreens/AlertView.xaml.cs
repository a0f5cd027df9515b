/*
 * Code-behind for a timing-screen control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public partial class AlertView : UserControl
    {
        public AlertView()
        {
            InitializeComponent();
        }
    }
}
