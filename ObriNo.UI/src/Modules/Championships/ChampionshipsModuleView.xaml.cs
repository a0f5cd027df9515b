using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Championships
{
    /// <summary>
    /// Interaction logic for ChampionshipsModuleView.xaml
    /// </summary>
    public partial class ChampionshipsModuleView : UserControl
    {
        public ChampionshipsModuleView()
        {
        }
    }
}
