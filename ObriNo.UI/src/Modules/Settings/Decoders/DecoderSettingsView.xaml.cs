/*
 * WPF user control; its constructor only builds its XAML-declared content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    public partial class DecoderSettingsView : UserControl
    {
        public DecoderSettingsView()
        {
            InitializeComponent();
        }
    }
}
