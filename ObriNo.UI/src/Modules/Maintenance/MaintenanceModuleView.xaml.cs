using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// Interaction logic for MaintenanceModuleView.xaml
    /// </summary>
    public partial class MaintenanceModuleView : UserControl
    {
        /// <summary>
        /// XAML and data templates can create this view only through this public parameterless
        /// constructor.
        /// </summary>
        public MaintenanceModuleView()
        {
        }
    }
}
