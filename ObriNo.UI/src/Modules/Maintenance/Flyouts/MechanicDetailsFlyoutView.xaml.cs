using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    /// <summary>
    /// Interaction logic for MechanicDetailsFlyoutView.xaml
    /// </summary>
    public partial class MechanicDetailsFlyoutView : UserControl
    {
        /// <summary>
        /// XAML and data templates can create this view only through this public parameterless
        /// constructor.
        /// </summary>
        public MechanicDetailsFlyoutView()
        {
        }
    }
}
