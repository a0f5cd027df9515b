/*
 * Code-behind that only loads the flyout's XAML-defined content on construction.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class AllocateKartsFlyoutView
    {
        public AllocateKartsFlyoutView()
        {
            // Without this call the markup is never loaded and the view stays empty.
            this.InitializeComponent();
        }

    }
}
