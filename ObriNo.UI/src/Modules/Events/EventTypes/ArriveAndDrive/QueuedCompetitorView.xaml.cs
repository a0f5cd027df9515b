/*
 * Code-behind for the queued competitor view; its constructor only loads the view's XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive
{
    /// <summary>
    /// Interaction logic for QueuedCompetitorView.xaml
    /// </summary>
    public partial class QueuedCompetitorView : UserControl
    {
        public QueuedCompetitorView()
        {
            InitializeComponent();
        }
    }
}
