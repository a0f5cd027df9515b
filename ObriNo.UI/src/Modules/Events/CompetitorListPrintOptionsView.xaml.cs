/*
 * Code-behind for the competitor list print options user control; its constructor only builds the
 * components its XAML declares.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for CompetitorListPrintOptionsView.xaml
    /// </summary>
    public partial class CompetitorListPrintOptionsView : UserControl
    {
        public CompetitorListPrintOptionsView()
        {
            this.InitializeComponent();
        }
    }
}
