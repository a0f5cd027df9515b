/*
 * Code-behind for the heat grids print options view; its constructor only loads the view's XAML
 * markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for HeatGridsPrintOptionsView.xaml
    /// </summary>
    public partial class HeatGridsPrintOptionsView : UserControl
    {
        public HeatGridsPrintOptionsView()
        {
            InitializeComponent();
        }
    }
}
