/*
 * A partial WPF UserControl that runs only base UserControl construction when created.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class EditGridCompetitorFlyoutView : UserControl
    {
        public EditGridCompetitorFlyoutView()
        {
        }
    }
}
