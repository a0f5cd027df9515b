/*
 * WPF user control code-behind that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Displays
{
    /// <summary>
    /// Interaction logic for SingleLineDisplayView.xaml
    /// </summary>
    public partial class SingleLineDisplayView : UserControl
    {
        public SingleLineDisplayView()
        {
            // Builds the markup's element tree; named elements stay null before this call.
            InitializeComponent();
        }
    }
}
