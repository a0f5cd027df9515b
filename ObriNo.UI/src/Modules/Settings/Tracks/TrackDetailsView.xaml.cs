/*
 * Partial WPF user control class whose public parameterless constructor has an empty body.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Tracks
{
    public partial class TrackDetailsView : UserControl
    {
        public TrackDetailsView()
        {
        }
    }
}
