/*
 * Code-behind for a WPF user control that adds nothing beyond loading its XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for SetWeatherFlyoutView.xaml
    /// </summary>
    public partial class SetWeatherFlyoutView : UserControl
    {
        public SetWeatherFlyoutView()
        {
            // Must run first in the constructor so XAML-declared elements exist before use.
            InitializeComponent();
        }
    }
}
