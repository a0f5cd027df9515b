/*
 * Code-behind for a WPF user control whose whole behaviour lives in its XAML.
 */
#region

using System.Windows.Controls;
using MahApps.Metro.Controls;

#endregion

namespace ObriNo.UI.Modules.Settings.Displays {
    /// <summary>
    ///     Interaction logic for MultiLineDisplayView.xaml
    /// </summary>
    public partial class MultiLineDisplayView : UserControl {
        public MultiLineDisplayView() {
            // Creates the elements declared in the XAML.
            this.InitializeComponent();
        }
    }
}
