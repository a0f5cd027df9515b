/*
 * Code-behind for a print options view, doing nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class PrintCompetitorResultOptionsView : UserControl
    {
        public PrintCompetitorResultOptionsView()
        {
            InitializeComponent();
        }
    }
}
