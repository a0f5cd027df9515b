/*
 * Code-behind for the result export flyout, which only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    public partial class ExportFiaIrkResultFlyoutView : UserControl
    {
        public ExportFiaIrkResultFlyoutView()
        {
            InitializeComponent();
        }
    }
}
