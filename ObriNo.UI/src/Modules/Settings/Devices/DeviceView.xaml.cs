/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Devices
{
    public partial class DeviceView : UserControl
    {
        public DeviceView()
        {
            InitializeComponent();
        }
    }
}
