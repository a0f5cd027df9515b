/*
 * Code-behind for the competitor results print options user control; its constructor only builds
 * the components its XAML declares.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for CompetitorResultsPrintOptionsView.xaml
    /// </summary>
    public partial class CompetitorResultsPrintOptionsView : UserControl
    {
        public CompetitorResultsPrintOptionsView()
        {
            this.InitializeComponent();
        }
    }
}
