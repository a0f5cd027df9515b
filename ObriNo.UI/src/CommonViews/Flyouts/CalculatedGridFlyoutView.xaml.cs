/*
 * Code-behind for a WPF user control whose content comes entirely from its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for CalculatedGridFlyoutView.xaml
    /// </summary>
    public partial class CalculatedGridFlyoutView : UserControl
    {
        public CalculatedGridFlyoutView()
        {
            // Builds the XAML-defined content; skipping it leaves the control empty.
            InitializeComponent();
        }
    }
}
