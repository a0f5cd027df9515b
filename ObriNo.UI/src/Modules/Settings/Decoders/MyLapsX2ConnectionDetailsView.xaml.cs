/*
 * Code-behind for a WPF user control. The constructor calls InitializeComponent to load the markup
 * and nothing more is done here.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    /// <summary>
    /// Interaction logic for MyLapsX2ConnectionDetailsView.xaml
    /// </summary>
    public partial class MyLapsX2ConnectionDetailsView : UserControl
    {
        public MyLapsX2ConnectionDetailsView()
        {
            InitializeComponent();
        }
    }
}
