/*
 * Code-behind for a WPF user control; constructing it loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Templates
{
    public partial class GeneralEventTemplateView : UserControl
    {
        public GeneralEventTemplateView()
        {
            InitializeComponent();
        }
    }
}
