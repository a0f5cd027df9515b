/*
 * Code-behind for a WPF user control shown as a flyout, whose constructor builds the control from
 * its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.GrandPrix.Flyouts
{
    /// <summary>
    /// Interaction logic for EditLeaderboardFlyoutView.xaml
    /// </summary>
    public partial class EditLeaderboardFlyoutView : UserControl
    {
        public EditLeaderboardFlyoutView()
        {
            // Generated from the XAML, this must run before any named child element of the control
            // is used.
            InitializeComponent();
        }
    }
}
