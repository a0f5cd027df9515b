using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive
{
    public partial class ArriveAndDriveEventView : UserControl
    {
    }
}
