/*
 * Code-behind whose constructor only loads the control's XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Shell
{
    public partial class EflagDisplayView : UserControl
    {
        public EflagDisplayView()
        {
            InitializeComponent();
        }
    }
}
