/*
 * Code-behind for the event template selection view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    public partial class EventTemplateSelectionView : UserControl
    {
        public EventTemplateSelectionView()
        {
            InitializeComponent();
        }
    }
}
