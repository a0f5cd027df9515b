/*
 * A WPF user control with no logic of its own; its content is defined in XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public partial class MergeResultGridTypeOptionsView : UserControl
    {
        public MergeResultGridTypeOptionsView()
        {
            // Builds the elements declared in the paired XAML markup.
            this.InitializeComponent();
        }
    }
}
