/*
 * Code-behind for a flyout list item; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class CompetitorListItemView : UserControl
    {
        public CompetitorListItemView()
        {
            InitializeComponent();
        }
    }
}
