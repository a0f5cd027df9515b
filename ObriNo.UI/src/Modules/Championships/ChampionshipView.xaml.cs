using System.Windows.Controls;

namespace ObriNo.UI.Modules.Championships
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
