/*
 * Code-behind for the competitor registration view; its constructor only loads the view's XAML
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive
{
    /// <summary>
    /// Interaction logic for CompetitorRegistrationView.xaml
    /// </summary>
    public partial class CompetitorRegistrationView : UserControl
    {
        public CompetitorRegistrationView()
        {
            InitializeComponent();
        }
    }
}
