/*
 * Code-behind adding no logic; its constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class RegenerateHeatGridsFlyoutView : UserControl
    {
        public RegenerateHeatGridsFlyoutView()
        {
            this.InitializeComponent();
        }
    }
}
