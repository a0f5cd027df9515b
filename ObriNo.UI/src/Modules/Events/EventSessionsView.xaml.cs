using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for EventSessionsView.xaml
    /// </summary>
    public partial class EventSessionsView : UserControl
    {
        public EventSessionsView()
        {
            InitializeComponent();
        }
    }
}
