/*
 * Code-behind for the endurance competitors selection view; its constructor only loads the view's
 * XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    /// <summary>
    /// Interaction logic for CompetitorsSelectionView.xaml
    /// </summary>
    public partial class CompetitorsSelectionView : UserControl
    {
        public CompetitorsSelectionView()
        {
            InitializeComponent();
        }
    }
}
