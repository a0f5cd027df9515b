using ObriNo.UI.Controls;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for EventInfoView.xaml
    /// </summary>
    public partial class EventInfoView : UserControl
    {
        /// <summary>
        /// Named controls bind by convention to same-named view model members; renaming either side
        /// breaks it.
        /// </summary>
        public EventInfoView()
        {
        }
    }
}
