/*
 * Code-behind for the TV icon user control, with an empty constructor.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv
{
    public partial class TvIconView : UserControl
    {
        public TvIconView()
        {
        }
    }
}
