using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    /// <summary>
    /// Interaction logic for EventView.xaml
    /// </summary>
    public partial class EventView : UserControl
    {
        public EventView()
        {
            InitializeComponent();
        }
    }
}
