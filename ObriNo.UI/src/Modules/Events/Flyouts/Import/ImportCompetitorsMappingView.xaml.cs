/*
 * Code-behind for a WPF user control that only loads its XAML-defined layout when constructed.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts.Import
{
    /// <summary>
    /// Interaction logic for ImportCompetitorsMappingView.xaml
    /// </summary>
    public partial class ImportCompetitorsMappingView : UserControl
    {
        public ImportCompetitorsMappingView()
        {
            // Named XAML elements are assigned here, so they stay null until this call returns.
            this.InitializeComponent();
        }
    }
}
