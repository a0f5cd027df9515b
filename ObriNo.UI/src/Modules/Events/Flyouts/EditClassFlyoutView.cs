/*
 * Code-behind for the edit-class flyout view, a partial user control whose constructor only loads
 * its XAML-defined content.
 */
using ObriNo.UI.Controls;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// Interaction logic for EditClassFlyoutView.xaml
    /// </summary>
    public partial class EditClassFlyoutView : UserControl
    {
        public EditClassFlyoutView()
        {
            InitializeComponent();
        }
    }
}
