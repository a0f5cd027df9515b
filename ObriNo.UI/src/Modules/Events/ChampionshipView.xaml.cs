using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for ChampionshipView.xaml
    /// </summary>
    public partial class ChampionshipView : UserControl
    {
        public ChampionshipView()
        {
            InitializeComponent();
        }
    }
}
