/*
 * Code-behind for a WPF user control that holds no logic and only loads its XAML-defined layout
 * when constructed.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts.Import
{
    public partial class ImportCompetitorsFlyoutView : UserControl
    {
        public ImportCompetitorsFlyoutView()
        {
            InitializeComponent();
        }
    }
}
