/*
 * WPF code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Devices;

public partial class AuthorizedDeviceDetailsView : UserControl
{
    public AuthorizedDeviceDetailsView()
    {
        InitializeComponent();
    }
}
