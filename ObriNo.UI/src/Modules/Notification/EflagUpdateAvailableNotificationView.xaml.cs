/*
 * A WPF user control with no logic in this code. Its constructor just loads the control's markup
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Notification
{
    /// <summary>
    /// Interaction logic for EflagUpdateAvailableNotificationView.xaml
    /// </summary>
    public partial class EflagUpdateAvailableNotificationView : UserControl
    {
        public EflagUpdateAvailableNotificationView()
        {
            InitializeComponent();
        }
    }
}
