/*
 * Code-behind for a flyout view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class SessionRaceNumberView : UserControl
    {
        public SessionRaceNumberView()
        {
            InitializeComponent();
        }
    }
}
