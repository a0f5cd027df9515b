/*
 * Code-behind for a WPF user control; its layout comes entirely from the XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// Interaction logic for ChampRoundPointsView.xaml
    /// </summary>
    public partial class ChampRoundPointsView : UserControl
    {
        public ChampRoundPointsView()
        {
            // Loads the compiled XAML markup; named elements are unset until this call.
            InitializeComponent();
        }
    }
}
