/*
 * Code-behind for a user control. The constructor builds the control from its XAML through
 * InitializeComponent, and this code adds nothing else.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Notification.Models
{
    /// <summary>
    /// Interaction logic for SoftwareUpdateAvailableNotificationView.xaml
    /// </summary>
    public partial class SoftwareUpdateAvailableNotificationView : UserControl
    {
        public SoftwareUpdateAvailableNotificationView()
        {
            InitializeComponent();
        }
    }
}
