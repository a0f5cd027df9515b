/*
 * Code-behind for a user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    public partial class MergeView : UserControl
    {
        public MergeView()
        {
            InitializeComponent();
        }
    }
}
