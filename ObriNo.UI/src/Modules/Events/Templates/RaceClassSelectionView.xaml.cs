/*
 * Code-behind for the race class selection view; it only loads the markup through
 * InitializeComponent and holds no logic.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Templates
{
    /// <summary>
    /// Interaction logic for RaceClassSelectionView.xaml
    /// </summary>
    public partial class RaceClassSelectionView : UserControl
    {
        public RaceClassSelectionView()
        {
            InitializeComponent();
        }
    }
}
