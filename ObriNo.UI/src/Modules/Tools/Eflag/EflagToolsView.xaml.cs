/*
 * WPF user control code-behind that loads its XAML markup on construction.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tools.Eflag
{
    public partial class EflagToolsView : UserControl
    {
        public EflagToolsView()
        {
            InitializeComponent();
        }
    }
}
