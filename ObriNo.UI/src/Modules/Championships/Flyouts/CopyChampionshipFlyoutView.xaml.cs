/*
 * Code-behind for the copy-championship flyout; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Championships.Flyouts
{
    public partial class CopyChampionshipFlyoutView : UserControl
    {
        public CopyChampionshipFlyoutView()
        {
            InitializeComponent();
        }
    }
}
