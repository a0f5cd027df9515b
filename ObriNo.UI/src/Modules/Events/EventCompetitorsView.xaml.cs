/*
 * Code-behind for a WPF user control; this part of the partial class has only an empty public
 * constructor.
 */
using ObriNo.UI.Controls;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for EventCompetitorsView.xaml
    /// </summary>
    public partial class EventCompetitorsView : UserControl
    {
        /// <summary>
        /// The constructor body is empty, so constructing the control runs no code from this file.
        /// </summary>
        public EventCompetitorsView()
        {
        }
    }
}
