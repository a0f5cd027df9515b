/*
 * Code-behind for a print options view; only its XAML layout is loaded.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class PrintLaptimesOptionsView : UserControl
    {
        public PrintLaptimesOptionsView()
        {
            InitializeComponent();
        }
    }
}
