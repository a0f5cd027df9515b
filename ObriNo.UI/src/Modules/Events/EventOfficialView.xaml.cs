using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for EventOfficialView.xaml
    /// </summary>
    public partial class EventOfficialView : UserControl
    {
        public EventOfficialView()
        {
            InitializeComponent();
        }
    }
}
