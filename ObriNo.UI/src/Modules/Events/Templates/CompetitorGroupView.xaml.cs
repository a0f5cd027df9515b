/*
 * Code-behind for a WPF user control that only loads its XAML-defined layout when built.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Templates
{
    /// <summary>
    /// Interaction logic for CompetitorGroupView.xaml
    /// </summary>
    public partial class CompetitorGroupView : UserControl
    {
        public CompetitorGroupView()
        {
            // Creates the elements declared in the matching XAML file.
            InitializeComponent();
        }
    }
}
