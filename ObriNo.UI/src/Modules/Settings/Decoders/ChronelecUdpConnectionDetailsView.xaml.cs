/*
 * WPF user control code-behind whose constructor only loads the layout declared in its paired
 * XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    public partial class ChronelecUdpConnectionDetailsView : UserControl
    {
        public ChronelecUdpConnectionDetailsView()
        {
            InitializeComponent();
        }
    }
}
