/*
 * Code-behind for a WPF user control for template sessions; it names its base type fully qualified
 * and holds no logic.
 */
using ObriNo.Core;
using ObriNo.Core.UI.Controls;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObriNo.UI.Modules.Settings.Templates
{
  /// <summary>
  /// Interaction logic for TemplateSessionView.xaml
  /// </summary>
  public partial class TemplateSessionView : System.Windows.Controls.UserControl
  {
    /// <summary>
    /// The empty body adds no steps of its own to construction.
    /// </summary>
    public TemplateSessionView()
    {
    }
  }
}
