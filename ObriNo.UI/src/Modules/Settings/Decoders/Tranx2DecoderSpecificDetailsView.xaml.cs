/*
 * A WPF user control with no code-behind logic. Its constructor only loads the control's XAML
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    /// <summary>
    /// Interaction logic for Tranx2DecoderSpecificDetailsView.xaml
    /// </summary>
    public partial class Tranx2DecoderSpecificDetailsView : UserControl
    {
        public Tranx2DecoderSpecificDetailsView()
        {
            InitializeComponent();
        }
    }
}
