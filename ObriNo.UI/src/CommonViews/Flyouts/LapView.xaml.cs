/*
 * Code-behind that only loads this flyout view's XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class LapView : UserControl
    {
        public LapView()
        {
            InitializeComponent();
        }
    }
}
