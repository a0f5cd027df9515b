/*
 * Code-behind partial class for a WPF user control, adding only a parameterless constructor with
 * an empty body.
 */
using MahApps.Metro.Controls;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.GrandPrix
{
    /// <summary>
    /// Interaction logic for GrandPrixEventView.xaml
    /// </summary>
    public partial class GrandPrixEventView : UserControl
    {
        public GrandPrixEventView()
        {
        }
    }
}
