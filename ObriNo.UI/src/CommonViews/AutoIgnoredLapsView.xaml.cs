/*
 * Code-behind of a WPF user control; the constructor loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    public partial class AutoIgnoredLapsView : UserControl
    {
        public AutoIgnoredLapsView()
        {
            InitializeComponent();
        }
    }
}
