using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Classes
{
    /// <summary>
    /// Interaction logic for ClassSettingsView.xaml
    /// </summary>
    public partial class ClassSettingsView : UserControl
    {
        public ClassSettingsView()
        {
            InitializeComponent();
        }
    }
}
