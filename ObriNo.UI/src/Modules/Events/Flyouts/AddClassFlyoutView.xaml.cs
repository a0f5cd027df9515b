/*
 * WPF code-behind for a user control; InitializeComponent loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public partial class AddClassFlyoutView : UserControl
    {
        public AddClassFlyoutView()
        {
            InitializeComponent();
        }
    }
}
