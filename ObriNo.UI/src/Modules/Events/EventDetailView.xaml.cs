using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for EventDetailView.xaml
    /// </summary>
    public partial class EventDetailView : UserControl
    {
        /// <summary>
        /// Caliburn.Micro wires the OpenEvent button to a same-named view model method.
        /// </summary>
        public EventDetailView()
        {
        }
    }
}
