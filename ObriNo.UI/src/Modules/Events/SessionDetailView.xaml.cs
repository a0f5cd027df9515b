using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    public partial class SessionDetailView : UserControl
    {
    }
}
