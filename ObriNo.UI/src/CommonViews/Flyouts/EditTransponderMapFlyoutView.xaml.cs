/*
 * A partial WPF UserControl that adds no construction steps beyond those of UserControl.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class EditTransponderMapFlyoutView : UserControl
    {
        public EditTransponderMapFlyoutView()
        {
        }
    }
}
