/*
 * Code-behind for the best laptimes print options view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    public partial class PrintEventBestLaptimesOptionsView : UserControl
    {
        public PrintEventBestLaptimesOptionsView()
        {
            InitializeComponent();
        }
    }
}
