using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    /// <summary>
    /// Interaction logic for EditServiceItemFlyoutView.xaml
    /// </summary>
    public partial class EditServiceItemFlyoutView : UserControl
    {
        /// <summary>
        /// XAML and data templates can create this view only through this public parameterless
        /// constructor.
        /// </summary>
        public EditServiceItemFlyoutView()
        {
        }
    }
}
