/*
 * Code-behind for the endurance event info selection view; its constructor only loads the view's
 * XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    /// <summary>
    /// Interaction logic for EventInfoSelectionView.xaml
    /// </summary>
    public partial class EventInfoSelectionView : UserControl
    {
        public EventInfoSelectionView()
        {
            InitializeComponent();
        }
    }
}
