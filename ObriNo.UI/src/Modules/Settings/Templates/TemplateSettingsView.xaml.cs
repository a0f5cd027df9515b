/*
 * Code-behind for the template settings WPF user control, holding no logic of its own.
 */
using ObriNo.Core;
using ObriNo.Core.UI.Controls;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Templates
{
  /// <summary>
  /// Interaction logic for TemplateSettingsView.xaml
  /// </summary>
  public partial class TemplateSettingsView : UserControl
  {
    /// <summary>
    /// The empty body adds nothing to construction beyond the base UserControl constructor.
    /// </summary>
    public TemplateSettingsView()
    {
    }
  }
}
