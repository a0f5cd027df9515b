/*
 * WPF user control code-behind whose only behavior is loading the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// Interaction logic for MergeCompetitorFlyoutView.xaml
    /// </summary>
    public partial class MergeCompetitorFlyoutView : UserControl
    {
        public MergeCompetitorFlyoutView()
        {
            // Builds the paired XAML element tree; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
