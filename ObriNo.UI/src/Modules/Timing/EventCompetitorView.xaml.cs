using System.Windows.Controls;

namespace ObriNo.UI.Modules.Timing
{
    /// <summary>
    /// Interaction logic for EventCompetitorView.xaml
    /// </summary>
    public partial class EventCompetitorView : UserControl
    {
        public EventCompetitorView()
        {
            InitializeComponent();
        }
    }
}
