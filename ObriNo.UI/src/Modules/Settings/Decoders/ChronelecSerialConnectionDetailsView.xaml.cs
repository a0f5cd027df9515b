/*
 * Code-behind for a WPF user control. Its only work is the constructor's InitializeComponent call,
 * which loads the control's markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    /// <summary>
    /// Interaction logic for ChronelecSerialConnectionDetailsView.xaml
    /// </summary>
    public partial class ChronelecSerialConnectionDetailsView : UserControl
    {
        public ChronelecSerialConnectionDetailsView()
        {
            InitializeComponent();
        }
    }
}
