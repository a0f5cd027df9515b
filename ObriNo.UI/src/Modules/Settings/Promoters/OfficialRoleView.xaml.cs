/*
 * Code-behind for a WPF user control that only builds the element tree declared in its XAML.
 */
using ObriNo.Core;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ObriNo.UI.Modules.Settings.Promoters
{
  /// <summary>
  /// Interaction logic for OfficialRoleView.xaml
  /// </summary>
  public partial class OfficialRoleView : UserControl
  {
    public OfficialRoleView()
    {
      // The control has no visual content before this call.
      InitializeComponent();
    }
  }
}
