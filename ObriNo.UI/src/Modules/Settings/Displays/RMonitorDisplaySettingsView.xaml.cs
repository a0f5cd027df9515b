/*
 * Code-behind for the RMonitor display settings view; it only builds the control defined in its
 * XAML.
 */
using ObriNo.Core.Infrastructure;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Displays
{
    /// <summary>
    /// Interaction logic for RMonitorDisplaySettingsView.xaml
    /// </summary>
    public partial class RMonitorDisplaySettingsView : UserControl
    {
        public RMonitorDisplaySettingsView()
        {
            InitializeComponent();
        }
    }
}
