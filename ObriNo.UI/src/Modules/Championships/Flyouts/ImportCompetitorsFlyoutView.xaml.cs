/*
 * Code-behind for the competitor import flyout view. Its constructor only calls
 * InitializeComponent, which builds the controls declared in the matching XAML.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Championships.Flyouts
{
    /// <summary>
    ///     Interaction logic for ImportCompetitorsFlyoutView.xaml
    /// </summary>
    public partial class ImportCompetitorsFlyoutView : UserControl
    {
        public ImportCompetitorsFlyoutView()
        {
            InitializeComponent();
        }
    }
}
