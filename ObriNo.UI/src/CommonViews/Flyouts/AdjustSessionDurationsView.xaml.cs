/*
 * Backs a flyout user control whose whole content and behavior are declared in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for AdjustSessionDurationsView.xaml
    /// </summary>
    public partial class AdjustSessionDurationsView : UserControl
    {
        public AdjustSessionDurationsView()
        {
            // Loads the XAML-declared content, so it must run before any named element is used.
            InitializeComponent();
        }
    }
}
