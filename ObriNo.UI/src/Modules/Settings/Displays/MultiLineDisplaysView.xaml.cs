/*
 * Code-behind for a WPF user control. The single constructor calls InitializeComponent to load the
 * control's markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Displays
{
    /// <summary>
    /// Interaction logic for MultiLineDisplaysView.xaml
    /// </summary>
    public partial class MultiLineDisplaysView : UserControl
    {
        public MultiLineDisplaysView()
        {
            InitializeComponent();
        }
    }
}
