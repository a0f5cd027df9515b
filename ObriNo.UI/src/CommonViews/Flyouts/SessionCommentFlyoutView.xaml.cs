/*
 * WPF user control whose layout and content come solely from its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for SessionCommentFlyoutView.xaml
    /// </summary>
    public partial class SessionCommentFlyoutView : UserControl
    {
        public SessionCommentFlyoutView()
        {
            // Must run for the markup's elements to exist on this control.
            InitializeComponent();
        }
    }
}
