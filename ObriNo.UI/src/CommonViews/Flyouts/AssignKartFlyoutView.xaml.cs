/*
 * A partial WPF UserControl whose public parameterless constructor does nothing beyond the base
 * UserControl constructor.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class AssignKartFlyoutView : UserControl
    {
        public AssignKartFlyoutView()
        {
        }
    }
}
