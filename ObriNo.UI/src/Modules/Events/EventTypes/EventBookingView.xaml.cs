/*
 * Code-behind for a WPF user control whose only logic is loading its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    public partial class EventBookingView : UserControl
    {
        public EventBookingView()
        {
            InitializeComponent();
        }
    }
}
