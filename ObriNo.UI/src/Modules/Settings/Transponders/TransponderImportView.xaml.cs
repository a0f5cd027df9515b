/*
 * Code-behind for a WPF user control; it only loads the control's XAML in its constructor.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Transponders
{
    /// <summary>
    /// Interaction logic for TransponderImportView.xaml
    /// </summary>
    public partial class TransponderImportView : UserControl
    {
        public TransponderImportView()
        {
            InitializeComponent();
        }
    }
}
