/*
 * Code-behind for a WPF user control defined in paired XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class EflagTextFlyoutView : UserControl
    {
        public EflagTextFlyoutView()
        {
            this.InitializeComponent();
        }
    }
}
