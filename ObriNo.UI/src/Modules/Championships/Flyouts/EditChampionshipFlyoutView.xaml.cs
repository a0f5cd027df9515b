/*
 * Code-behind for the edit-championship flyout; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Championships.Flyouts
{
    public partial class EditChampionshipFlyoutView : UserControl
    {
        public EditChampionshipFlyoutView()
        {
            InitializeComponent();
        }
    }
}
