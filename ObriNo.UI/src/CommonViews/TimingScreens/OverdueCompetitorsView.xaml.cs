/*
 * Code-behind for a timing-screen control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public partial class OverdueCompetitorsView : UserControl
    {
        public OverdueCompetitorsView()
        {
            InitializeComponent();
        }
    }
}
