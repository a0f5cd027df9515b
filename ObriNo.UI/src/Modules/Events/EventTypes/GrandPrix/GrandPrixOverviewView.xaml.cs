/*
 * Code-behind for the grand prix overview view; its constructor only loads the view's XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.GrandPrix
{
    /// <summary>
    /// Interaction logic for GrandPrixOverviewView.xaml
    /// </summary>
    public partial class GrandPrixOverviewView : UserControl
    {
        public GrandPrixOverviewView()
        {
            InitializeComponent();
        }
    }
}
