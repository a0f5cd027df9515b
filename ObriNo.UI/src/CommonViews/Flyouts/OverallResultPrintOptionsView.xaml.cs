/*
 * Code-behind for a print options view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class OverallResultPrintOptionsView : UserControl
    {
        public OverallResultPrintOptionsView()
        {
            InitializeComponent();
        }
    }
}
