/*
 * Code-behind for the class-group import view, which only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// Interaction logic for ImportClassGroupView.xaml
    /// </summary>
    public partial class ImportClassGroupView : UserControl
    {
        public ImportClassGroupView()
        {
            // Builds the elements declared in the XAML, so named controls exist only after this
            // call.
            InitializeComponent();
        }
    }
}
