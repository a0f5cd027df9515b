/*
 * Code-behind for a flyout view; InitializeComponent loading its XAML is all it does.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class SessionDurationView : UserControl
    {
        public SessionDurationView()
        {
            InitializeComponent();
        }
    }
}
