/*
 * Code-behind for a WPF user control whose constructor only builds the layout declared in its XAML
 * markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts.Import
{
    public partial class ImportCompetitorsImportView : UserControl
    {
        public ImportCompetitorsImportView()
        {

            InitializeComponent();
        }
    }
}
