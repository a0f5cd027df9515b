/*
 * WPF user control with no code-behind logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for SelectCompetitorFlyoutView.xaml
    /// </summary>
    public partial class SelectCompetitorFlyoutView : UserControl
    {
        public SelectCompetitorFlyoutView()
        {
            // The generated InitializeComponent builds the elements declared in the markup.
            InitializeComponent();
        }
    }
}
