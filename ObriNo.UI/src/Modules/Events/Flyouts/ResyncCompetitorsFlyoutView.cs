/*
 * Code-behind for the resync-competitors flyout view, a partial user control whose constructor
 * only builds it from its XAML markup.
 */
using ObriNo.UI.Controls;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// Interaction logic for ResyncCompetitorsFlyoutView.xaml
    /// </summary>
    public partial class ResyncCompetitorsFlyoutView : UserControl
    {
        public ResyncCompetitorsFlyoutView()
        {
            InitializeComponent();
        }
    }
}
