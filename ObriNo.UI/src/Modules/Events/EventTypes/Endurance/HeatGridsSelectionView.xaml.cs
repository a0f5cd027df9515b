/*
 * Code-behind for the endurance heat grids selection view; its constructor only loads the view's
 * XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    /// <summary>
    /// Interaction logic for HeatGridsSelectionView.xaml
    /// </summary>
    public partial class HeatGridsSelectionView : UserControl
    {
        public HeatGridsSelectionView()
        {
            InitializeComponent();
        }
    }
}
