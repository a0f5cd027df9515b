/*
 * Backs a WPF user control whose only behaviour is building its markup-defined layout on
 * construction.
 */
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace ObriNo.UI.Modules.Settings.Displays
{
    /// <summary>
    /// Interaction logic for EflagDisplayView.xaml
    /// </summary>
    public partial class EflagDisplayView : System.Windows.Controls.UserControl
    {
        public EflagDisplayView()
        {
            // Must run before any named child element is accessed.
            InitializeComponent();
        }
    }
}
