/*
 * WPF user control code-behind for a template view, with an empty constructor.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Templates;

public partial class GrandPrixTemplateView : UserControl
{
    public GrandPrixTemplateView()
    {
    }
}
