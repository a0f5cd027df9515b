/*
 * WPF user control whose constructor just loads the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Templates
{
    public partial class CompositeEventTemplateView : UserControl
    {
        public CompositeEventTemplateView()
        {
            InitializeComponent();
        }
    }
}
