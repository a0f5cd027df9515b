/*
 * Code-behind for a XAML user control; it adds no logic beyond loading its markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for CompetitorPenaltyView.xaml
    /// </summary>
    public partial class CompetitorPenaltyView : UserControl
    {
        public CompetitorPenaltyView()
        {
            // Builds the controls declared in the markup; none of them exist before this call.
            InitializeComponent();
        }
    }
}
