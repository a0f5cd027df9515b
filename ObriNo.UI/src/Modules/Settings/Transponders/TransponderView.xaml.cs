using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Transponders
{
    /// <summary>
    /// Interaction logic for TransponderView.xaml
    /// </summary>
    public partial class TransponderView : UserControl
    {
        public TransponderView()
        {
            InitializeComponent();
        }
    }
}
