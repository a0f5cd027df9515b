/*
 * Code-behind for a WPF user control; its constructor only loads the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Promoters
{
    /// <summary>
    /// Interaction logic for PromoterSettingsView.xaml
    /// </summary>
    public partial class PromoterSettingsView : UserControl
    {
        public PromoterSettingsView()
        {
            // Named elements from the markup exist only after this call, so it must stay first.
            InitializeComponent();
        }
    }
}
