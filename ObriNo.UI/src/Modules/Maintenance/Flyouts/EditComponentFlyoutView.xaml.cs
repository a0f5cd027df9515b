using System.Windows.Controls;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    /// <summary>
    /// Interaction logic for EditComponentFlyoutView.xaml
    /// </summary>
    public partial class EditComponentFlyoutView : UserControl
    {
        /// <summary>
        /// XAML and data templates can create this view only through this public parameterless
        /// constructor.
        /// </summary>
        public EditComponentFlyoutView()
        {
        }
    }
}
