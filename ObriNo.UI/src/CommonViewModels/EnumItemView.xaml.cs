/*
 * Code-behind of a WPF user control; its constructor loads the XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViewModels
{
    public partial class EnumItemView : UserControl
    {
        public EnumItemView()
        {
            InitializeComponent();
        }
    }
}
