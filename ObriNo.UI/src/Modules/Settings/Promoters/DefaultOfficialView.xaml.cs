/*
 * Code-behind for a WPF user control that does nothing but load its XAML markup.
 */
using ObriNo.Core;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Promoters
{
  /// <summary>
  /// Interaction logic for DefaultOfficialView.xaml
  /// </summary>
  public partial class DefaultOfficialView : UserControl
  {
    public DefaultOfficialView()
    {
      // Named elements from the markup stay null until this runs.
      InitializeComponent();
    }
  }
}
