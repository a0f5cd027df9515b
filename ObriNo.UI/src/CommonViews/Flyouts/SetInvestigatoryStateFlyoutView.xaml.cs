/*
 * WPF user control code-behind; its visual content is defined in the paired XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class SetInvestigatoryStateFlyoutView : UserControl
    {
        public SetInvestigatoryStateFlyoutView()
        {
            // Loads the XAML-defined elements; without this call the control stays empty.
            InitializeComponent();
        }
    }
}
