/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Import
{
    public partial class ImportFormatView : UserControl
    {
        public ImportFormatView()
        {
            InitializeComponent();
        }
    }
}
