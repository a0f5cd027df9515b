/*
 * Code-behind for a print options view that only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class PrintMergeOptionsView : UserControl
    {
        public PrintMergeOptionsView()
        {
            InitializeComponent();
        }
    }
}
