/*
 * Code-behind of a WPF user control; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViewModels
{
    public partial class CheckedSelectionItemView : UserControl
    {
        public CheckedSelectionItemView()
        {
            InitializeComponent();
        }
    }
}
