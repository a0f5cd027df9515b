/*
 * Code-behind for a WPF user control that only loads its XAML.
 */
using MahApps.Metro.Controls;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session;

/// <summary>
///     Interaction logic for EditBreakFlyoutView.xaml
/// </summary>
public partial class EditBreakFlyoutView : UserControl
{
    public EditBreakFlyoutView()
    {
        // Must run before any named XAML element is used.
        InitializeComponent();
    }
}
