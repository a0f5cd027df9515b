/*
 * Code-behind for a WPF user control in the template settings module, holding no logic of its own.
 */
using ObriNo.Core;
using ObriNo.Core.UI.Controls;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Templates
{
  /// <summary>
  /// Interaction logic for TemplateMergeView.xaml
  /// </summary>
  public partial class TemplateMergeView : UserControl
  {
    /// <summary>
    /// The empty body adds nothing to construction beyond the base UserControl constructor.
    /// </summary>
    public TemplateMergeView()
    {
    }
  }
}
