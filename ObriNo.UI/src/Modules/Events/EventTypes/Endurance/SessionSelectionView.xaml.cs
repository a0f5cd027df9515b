/*
 * Code-behind for the endurance session selection view; its constructor only loads the view's XAML
 * markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    /// <summary>
    /// Interaction logic for SessionSelectionView.xaml
    /// </summary>
    public partial class SessionSelectionView : UserControl
    {
        public SessionSelectionView()
        {
            InitializeComponent();
        }
    }
}
