/*
 * WPF user control code-behind; the constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public partial class ClubImportStep2View : UserControl
    {
        public ClubImportStep2View()
        {
            InitializeComponent();
        }
    }
}
