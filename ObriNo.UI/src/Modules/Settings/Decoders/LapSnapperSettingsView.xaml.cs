/*
 * A user control whose code-behind holds only a constructor, and that constructor loads the XAML
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    /// <summary>
    /// Interaction logic for LapSnapperSettingsView.xaml
    /// </summary>
    public partial class LapSnapperSettingsView : UserControl
    {
        public LapSnapperSettingsView()
        {
            InitializeComponent();
        }
    }
}
