/*
 * Code-behind of a WPF user control; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    public partial class CompetitorResultView : UserControl
    {
        public CompetitorResultView()
        {
            InitializeComponent();
        }
    }
}
