using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for TeamDriverView.xaml
    /// </summary>
    public partial class TeamDriverView : UserControl
    {
        public TeamDriverView()
        {
            InitializeComponent();
        }
    }
}
