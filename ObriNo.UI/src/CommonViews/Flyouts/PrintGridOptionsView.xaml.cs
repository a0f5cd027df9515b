/*
 * WPF user control defined in XAML; the code-behind adds no logic.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class PrintGridOptionsView : UserControl
    {
        public PrintGridOptionsView()
        {
            this.InitializeComponent();
        }
    }
}
