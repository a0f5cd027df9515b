/*
 * WPF user control code-behind whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tools.Database
{
    public partial class DatabaseToolsView : UserControl
    {
        public DatabaseToolsView()
        {
            InitializeComponent();
        }
    }
}
