/*
 * WPF user control code-behind whose constructor runs no logic.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Templates;

public partial class ArriveAndDriveTemplateView : UserControl
{
    public ArriveAndDriveTemplateView()
    {
    }
}
