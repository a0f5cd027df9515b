/*
 * Code-behind for the endurance break selection view; its constructor only loads the view's XAML
 * markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    /// <summary>
    /// Interaction logic for BreakSelectionView.xaml
    /// </summary>
    public partial class BreakSelectionView : UserControl
    {
        public BreakSelectionView()
        {
            InitializeComponent();
        }
    }
}
