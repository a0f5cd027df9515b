/*
 * Code-behind for a WPF user control with no logic of its own.
 */
using MahApps.Metro.Controls;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session;

/// <summary>
///     Interaction logic for AddItemFlyoutView.xaml
/// </summary>
    public partial class AddItemFlyoutView : UserControl
    {
        public AddItemFlyoutView()
        {
            // Builds the control's elements from its XAML markup.
            InitializeComponent();
        }
    }
