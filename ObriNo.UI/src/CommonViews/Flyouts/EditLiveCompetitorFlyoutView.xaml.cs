/*
 * WPF user control whose content is defined entirely by its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for EditLiveCompetitorFlyoutView.xaml
    /// </summary>
    public partial class EditLiveCompetitorFlyoutView : UserControl
    {
        public EditLiveCompetitorFlyoutView()
        {
            // Loads the markup's elements; without this call the control shows nothing.
            InitializeComponent();
        }
    }
}
