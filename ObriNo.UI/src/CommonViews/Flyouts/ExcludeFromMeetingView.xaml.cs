/*
 * A partial WPF UserControl whose empty public parameterless constructor leaves all setup to
 * UserControl.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class ExcludeFromMeetingView : UserControl
    {
        public ExcludeFromMeetingView()
        {
        }
    }
}
