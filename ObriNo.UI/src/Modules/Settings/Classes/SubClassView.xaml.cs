using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Classes
{
    /// <summary>
    /// Interaction logic for SubClassView.xaml
    /// </summary>
    public partial class SubClassView : UserControl
    {
        public SubClassView()
        {
            InitializeComponent();
        }
    }
}
