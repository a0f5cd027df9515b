using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// Interaction logic for ChampEventView.xaml
    /// </summary>
    public partial class ChampEventView : UserControl
    {
        public ChampEventView()
        {
            InitializeComponent();
        }
    }
}
