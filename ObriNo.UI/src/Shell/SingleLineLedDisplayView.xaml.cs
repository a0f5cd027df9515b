/*
 * Code-behind that only loads this control's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Shell
{
    public partial class SingleLineLedDisplayView : UserControl
    {
        public SingleLineLedDisplayView()
        {
            InitializeComponent();
        }
    }
}
